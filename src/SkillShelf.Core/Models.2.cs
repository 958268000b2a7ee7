namespace SkillShelf.Core;
public enum Agent { Codex, Claude }
/// <summary>
/// ContentHash is optional in the constructor and defaults to an empty string.
/// </summary>
public sealed record CatalogPreview(Source Source, string RelativePath, string Name, string Description, string Instructions, string Revision, string ContentHash = "");
