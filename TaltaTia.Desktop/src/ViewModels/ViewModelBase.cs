using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TaltaTia.Desktop.ViewModels;

/// <summary>
/// A tab of the shell. The shell calls ActivateAsync when a tab is selected, so data that is
/// expensive is loaded then rather than at startup.
/// </summary>
public abstract class ViewModelBase : ObservableObject
{
    /// <summary>
    /// Called when the tab is selected, for tabs that load data lazily.
    /// </summary>
    public virtual Task ActivateAsync() => Task.CompletedTask;
}
