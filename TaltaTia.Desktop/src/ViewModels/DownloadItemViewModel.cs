/*
 * Holds one download's fixed path and file name, and refreshes its observable state, shortened
 * hash and risk flag from each download event passed to Update.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace TaltaTia.Desktop.ViewModels;

/// <summary>
/// View-model wrapper over a <see cref="PellaRo.Core.DownloadEvent"/>.
/// </summary>
public sealed partial class DownloadItemViewModel(string path, string fileName) : ObservableObject
{
    public string Path { get; } = path;
    public string FileName { get; } = fileName;
    [ObservableProperty] public partial string State { get; set; } = "";
    [ObservableProperty] public partial string? Sha256 { get; set; }
    [ObservableProperty] public partial bool IsRisky { get; set; }

    public void Update(PellaRo.Core.DownloadEvent e)
    {
        State = e.State;
        // Keeps only the first 16 hash characters, and a null hash clears the shown value.
        Sha256 = e.Sha256 is null ? null : $"SHA-256 {e.Sha256[..16]}…";
        // Any decision other than Allow sets the risky flag.
        IsRisky = e.Decision != PellaRo.Core.Downloads.DownloadDecision.Allow;
    }
}
