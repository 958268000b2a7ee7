namespace SkillShelf.Desktop;

/// <summary>
/// Represents a selectable skill source with its path and metadata.
/// </summary>
/// <param name="Path">The skill folder's path within its source.</param>
/// <param name="Name">The display name from skill metadata.</param>
/// <param name="Description">The skill description from metadata.</param>
public sealed record SourceChoice(string Path, string Name, string Description);
