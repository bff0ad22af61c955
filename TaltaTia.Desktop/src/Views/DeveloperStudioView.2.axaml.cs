using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using TaltaTia.Contracts;
using TaltaTia.Desktop.ViewModels;
using TaltaTia.Updates;

namespace TaltaTia.Desktop.Views;

public partial class DeveloperStudioView : UserControl
{
}
