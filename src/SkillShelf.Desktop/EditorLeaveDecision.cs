/*
 * Defines a three-value choice: cancel, save or discard.
 */
namespace SkillShelf.Desktop;

public enum EditorLeaveDecision
{
    /// <summary>
    /// Cancel has value 0, so it is the enum's default value.
    /// </summary>
    Cancel,
    Save,
    Discard,
}
