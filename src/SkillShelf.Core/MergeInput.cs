/*
 * Groups three folder paths, guidance text and review messages as one record.
 */
namespace SkillShelf.Core;
public sealed record MergeInput(string BaseFolder, string LocalFolder, string UpstreamFolder, string Guidance, List<ReviewMessage> Conversation);
