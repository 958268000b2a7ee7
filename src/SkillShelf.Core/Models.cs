/*
 * Declares immutable records for catalog previews, discovered skills and plugin entries, plus JSON
 * helpers that share one options object, so written JSON is indented and property names are
 * matched without regard to case.
 */
using System.Text.Json.Serialization;
namespace SkillShelf.Core;

public enum Agent { Codex, Claude }
public sealed record CatalogPreview(Source Source, string RelativePath, string Name, string Description, string Instructions, string Revision, string ContentHash = "");
public sealed record DiscoveredSkill(string Folder, string Name, string Description, Agent Agent, bool Managed, bool NativeOwned);
public sealed record PluginItem(Agent Agent, string Id, string Version, bool? Enabled, bool CanToggle, bool CanUpdate, string Note);
public static class Json
{
    public static readonly System.Text.Json.JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };
    public static string Write<T>(T value) => System.Text.Json.JsonSerializer.Serialize(value, Options);
    /// <summary>
    /// Deserializing the JSON literal null yields null, which is raised as an InvalidDataException,
    /// so callers never receive a null result.
    /// </summary>
    public static T Read<T>(string value) => System.Text.Json.JsonSerializer.Deserialize<T>(value, Options) ?? throw new System.IO.InvalidDataException("Empty JSON response.");
}
