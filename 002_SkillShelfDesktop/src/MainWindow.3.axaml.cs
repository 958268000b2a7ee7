using Avalonia.Controls;

namespace SkillShelf.Desktop;

public partial class MainWindow : Window
{
}
