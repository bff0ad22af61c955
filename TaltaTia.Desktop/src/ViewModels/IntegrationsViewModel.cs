/*
 * The Integrations page: which other launchers' games the Library lists, and what the last scan of
 * this PC found. Each switch is written to the shared settings and saved as soon as it changes.
 * Scan runs the external library scanner off the UI thread, as the Library does, and keeps one
 * row per launcher; without a scanner (it exists on Windows only) the page says so.
 */
using System.Collections.ObjectModel;
using TaltaTia.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TaltaTia.Desktop.ViewModels;

public sealed partial class IntegrationsViewModel : ViewModelBase
{
    private readonly AppServices _services;

    public IntegrationsViewModel(AppServices services)
    {
        _services = services;
        // The fields are set directly, so loading the saved values doesn't save them again.
        _integrateSteam = services.Settings.IntegrateSteam;
        _integrateEpic = services.Settings.IntegrateEpic;
        _integrateGog = services.Settings.IntegrateGog;
    }

    [ObservableProperty] private bool _integrateSteam;
    [ObservableProperty] private bool _integrateEpic;
    [ObservableProperty] private bool _integrateGog;
    [ObservableProperty] private string? _message;
    [ObservableProperty] private string _scanStatus = "Not scanned yet.";

    /// <summary>One row per launcher from the last scan.</summary>
    public ObservableCollection<LauncherScanRow> Found { get; } = new();

    partial void OnIntegrateSteamChanged(bool value) => Save(s => s.IntegrateSteam = value);
    partial void OnIntegrateEpicChanged(bool value) => Save(s => s.IntegrateEpic = value);
    partial void OnIntegrateGogChanged(bool value) => Save(s => s.IntegrateGog = value);

    private void Save(Action<DesktopSettings> change)
    {
        var settings = _services.Settings;
        change(settings);
        try
        {
            settings.Save();
            Message = null;
        }
        catch (IOException ex)
        {
            Message = "Couldn't save: " + ex.Message;
        }
    }

    public override Task ActivateAsync() => ScanAsync();

    [RelayCommand]
    public async Task ScanAsync()
    {
        if (_services.Externals is not { } scanner)
        {
            Found.Clear();
            ScanStatus = "Other launchers' games are found on Windows only.";
            return;
        }
        ScanStatus = "Scanning…";
        var finds = await Task.Run(scanner.Scan);
        Found.Clear();
        foreach (var find in finds)
            Found.Add(new LauncherScanRow(ExternalLibraries.NameOf(find.Launcher),
                !find.LauncherFound ? "Not found on this PC"
                : find.Error is { } error ? "Found, but couldn't be read: " + error
                : find.Games.Count == 1 ? "1 installed game" : $"{find.Games.Count} installed games"));
        ScanStatus = $"Last scan {DateTime.Now:t}";
    }
}

/// <summary>What one scan found for one launcher.</summary>
public sealed record LauncherScanRow(string Launcher, string Status);
