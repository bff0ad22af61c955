/*
 * Holds one observable Preview string that starts empty, can be set only inside the view model and
 * raises change notifications for bindings.
 */
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Media;

namespace TaltaTia.Desktop.ViewModels;

public sealed partial class LauncherIntegrationViewModel : ObservableObject
{
    [ObservableProperty]
    public partial string Preview { get; private set; } = string.Empty;
}
