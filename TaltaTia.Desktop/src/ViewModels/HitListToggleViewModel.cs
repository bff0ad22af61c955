/*
 * Asks the server to add or remove a game from the Hit List through an injected delegate, and
 * changes its own state only after that call succeeds. While a call is in flight, IsBusy disables
 * the command so presses can't overlap. An ApiException leaves IsOn unchanged and shows its
 * message in Note.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TaltaTia.Desktop.Services;

namespace TaltaTia.Desktop.ViewModels;

/// <summary>
/// One Hit List toggle — the store page's "Add to Hit List" button.
/// The server state sits behind the <c>set</c> delegate; the toggle flips only
/// once that call has gone through.
/// </summary>
public sealed partial class HitListToggleViewModel : ObservableObject
{
    private readonly Func<bool, Task> _set;

    public HitListToggleViewModel(bool isOn, Func<bool, Task> set)
    {
        IsOn = isOn;
        _set = set;
    }

    /// <summary>On the list now. <c>Label</c> follows it.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Label))]
    public partial bool IsOn { get; set; }

    [ObservableProperty] public partial bool IsVisible { get; set; } = true;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ToggleCommand))]
    public partial bool IsBusy { get; set; }

    public string Label => IsOn ? "On your Hit List ✓" : "Add to Hit List";

    /// <summary>Why the last press didn't stick. Cleared at the next one.</summary>
    [ObservableProperty] public partial string? Note { get; set; }

    private bool CanToggle() => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanToggle))]
    private async Task ToggleAsync()
    {
        IsBusy = true;
        Note = null;
        try
        {
            // The delegate gets the target state: with IsOn false it is sent true. Any exception
            // other than ApiException propagates, after finally has cleared IsBusy.
            await _set(!IsOn);
            IsOn = !IsOn;
        }
        catch (ApiException e)
        {
            // Say why this press didn't take.
            Note = e.Message;
        }
        finally { IsBusy = false; }
    }
}
