using System.Windows.Input;
using Markdown.Avalonia.Utils;

namespace SkillShelf.Desktop;

/// <summary>A link clicked in the editor's markdown preview opens that file of the skill.</summary>
public sealed class EditorPreviewLinkCommand(Func<MainViewModel?> model) : ICommand
{
    public event EventHandler? CanExecuteChanged { add { } remove { } }
    public bool CanExecute(object? parameter) => true;
    public async void Execute(object? parameter)
    {
        if (parameter is string reference && model() is { } vm) await vm.OpenEditorPreviewLinkAsync(reference);
    }
}

/// <summary>Images in the editor's markdown preview are read from the skill through the view model.</summary>
public sealed class EditorPreviewPathResolver(Func<MainViewModel?> model) : IPathResolver
{
    public string? AssetPathRoot { get; set; }
    public IEnumerable<string>? CallerAssemblyNames { get; set; }
    public async Task<Stream?> ResolveImageResource(string relativeOrAbsolutePath) =>
        model() is { } vm ? await vm.ReadPreviewImageAsync(relativeOrAbsolutePath) : null;
}
