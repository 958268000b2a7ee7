using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace SkillShelf.Desktop;

/// <summary>A skill's name to a 24×24 stroke icon; the same name always gets the same icon.</summary>
public sealed class SkillIconConverter : IValueConverter
{
    static readonly string[] Icons =
    [
        "M4 4h16v16H4z M8 9h8 M8 13h8 M8 17h5",
        "M12 3l9 5-9 5-9-5z M3 13l9 5 9-5",
        "M9 4L4 12l5 8 M15 4l5 8-5 8",
        "M12 3v18 M3 12h18 M6 6l12 12 M18 6L6 18",
        "M4 20L20 4 M14 4h6v6 M4 14v6h6",
        "M12 3a9 9 0 1 0 0.01 0z M12 7v5l3 3",
        "M5 19V9l7-5 7 5v10z M10 19v-5h4v5",
        "M4 7h16 M4 12h10 M4 17h16 M18 10l3 2-3 2",
    ];

    /// <summary>FNV-1a, so the pick is stable across runs (string.GetHashCode is not).</summary>
    internal static uint Hash(string text)
    {
        var hash = 2166136261u;
        foreach (var c in text) hash = (hash ^ c) * 16777619u;
        return hash;
    }

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Geometry.Parse(Icons[Hash(value?.ToString() ?? "") % (uint)Icons.Length]);
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>A pulse line whose peaks follow the skill's name, for the inspector's header.</summary>
public sealed class PulseIconConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var hash = SkillIconConverter.Hash(value?.ToString() ?? "");
        var up = 3 + hash % 5; var down = 17 + (hash >> 8) % 5;
        return Geometry.Parse(FormattableString.Invariant($"M2 12h5l2-{12 - up} 4 {down - up} 2-{down - 12}h7"));
    }
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
