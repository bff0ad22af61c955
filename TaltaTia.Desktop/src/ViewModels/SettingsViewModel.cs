/*
 * Loads the saved server, AI and browser settings into editable properties, checks them on Save,
 * and writes them back to the shared settings object before persisting it. Message is the only
 * feedback channel, for a refused stored server address, validation failures and save errors
 * alike. Save stops at the first rejected field, so nothing is written until every check passes.
 */
using TaltaTia.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TaltaTia.Desktop.ViewModels;

public sealed partial class SettingsViewModel : ViewModelBase
{
    private readonly AppServices _services;

    public SettingsViewModel(AppServices services, UpdatesViewModel? updates = null)
    {
        _services = services;
        // Optional; when null, Save skips handing update preferences to the settings.
        Updates = updates;

        var settings = services.Settings;
        ApiBaseUrl = settings.ApiBaseUrl;
        AiEndpoint = settings.AiEndpoint;
        AiModel = settings.AiModel;
        BrowserHomeUrl = settings.BrowserHomeUrl;

        // A refused saved address was replaced by another one. Say so clearly.
        if (settings.RefusedApiBaseUrl is { } refused)
            Message = $"The saved server address ({refused}) isn't https, so TaltaTia is using {settings.ApiBaseUrl} instead.";
    }

    [ObservableProperty] private string _apiBaseUrl;
    [ObservableProperty] private string _aiEndpoint;
    [ObservableProperty] private string _aiModel;
    [ObservableProperty] private string _browserHomeUrl;
    [ObservableProperty] private string? _message;

    public UpdatesViewModel? Updates { get; }
    public string LauncherData => DesktopSettings.LauncherDataRoot;
    public string BrowserData => _services.BrowserStorage.Root;

    [RelayCommand]
    public void Save()
    {
        // Reject a non-web address up front, naming the field.
        foreach (var (name, url) in new[]
                 {
                     ("API address", ApiBaseUrl),
                     ("AI endpoint", AiEndpoint),
                     ("Browser home page", BrowserHomeUrl),
                 })
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var parsed)
                || parsed.Scheme is not ("http" or "https"))
            {
                Message = name + " must be an http(s) address.";
                return;
            }
        }

        // This stricter rule applies only to the API address, and it runs after the loop, so the
        // scheme here is already http or https.
        if (!DesktopSettings.IsAllowedServer(ApiBaseUrl))
        {
            Message = "API address must start with https:// (plain http only works for a server on this PC).";
            return;
        }

        // The in-memory settings take the new values before Save runs, so they already hold them
        // even if writing fails below.
        var settings = _services.Settings;
        settings.ApiBaseUrl = ApiBaseUrl;
        settings.AiEndpoint = AiEndpoint;
        settings.AiModel = AiModel;
        settings.BrowserHomeUrl = BrowserHomeUrl;
        // Update preferences are folded in first so that one Save call persists both.
        Updates?.ApplyTo(settings);

        try
        {
            settings.Save();
            Message = "Saved. Restart TaltaTia to apply service changes.";
        }
        catch (IOException ex)
        {
            // Only IOException is turned into a message; any other exception propagates to the
            // caller.
            Message = "Couldn't save: " + ex.Message;
        }
    }
}
