/*
 * A reusable page button whose label, note and action can be swapped at any time through Set.
 * Having an action is what enables the button. The command is blocked while an action runs, so one
 * press finishes before the next can start.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TaltaTia.Desktop.ViewModels;

/// <summary>
/// One button under the game's own description.
///
/// Mutable on purpose: the same button can be given a new label, note and
/// action with <c>Set</c>.
/// </summary>
public sealed partial class PageActionViewModel : ObservableObject
{
    /// <summary>What the button reads as once the game is in the library.</summary>
    public const string InLibrary = "In your library";

    private Func<PageActionViewModel, Task>? _run;

    public PageActionViewModel(string label, string note, Func<PageActionViewModel, Task>? run = null)
    { Label = label; Note = note; Set(label, note, run); }

    [ObservableProperty] public partial string Label { get; set; } = null!;
    [ObservableProperty] public partial string Note { get; set; } = null!;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RunCommand))] public partial bool IsEnabled { get; set; }
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RunCommand))] public partial bool IsBusy { get; set; }

    public void Set(string label, string note, Func<PageActionViewModel, Task>? run)
    {
        Label = label;
        Note = note;
        _run = run;
        // No action means nothing to run, so the button is disabled.
        IsEnabled = run is not null;
    }

    private bool CanRun() => IsEnabled && !IsBusy;

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task RunAsync()
    {
        if (_run is null) return;
        IsBusy = true;
        // The action receives this button, so it can call Set on it to change its own label, note
        // or action.
        try { await _run(this); }
        finally { IsBusy = false; }
    }
}
