/*
 * The Home page: the tiles MainViewModel hands it, a quick-ask box that goes to the AI page and
 * asks there, and three status cards (TaltaTia services, TaltaTia AI, the PellaRo engine) that
 * are checked each time the page is shown and on Refresh.
 */
using System.Windows.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using TaltaTia.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TaltaTia.Desktop.ViewModels;

/// <summary>One shortcut tile on Home.</summary>
public sealed record HomeTile(string Title, string Subtitle, Geometry Icon, bool IsViolet, ICommand Command);

public sealed partial class HomeViewModel(AppServices services, Action<ViewModelBase> go, Func<string, Task> askQuick) : ViewModelBase
{
    [ObservableProperty] private IReadOnlyList<HomeTile> tiles = [];
    [ObservableProperty] private string quickPromptText = "";
    [ObservableProperty] private bool isApiOnline;
    [ObservableProperty] private string apiStatus = "Checking…";
    [ObservableProperty] private bool isAiOnline;
    [ObservableProperty] private string aiStatus = "Checking TaltaTia AI…";
    [ObservableProperty] private bool isEngineReady;
    [ObservableProperty] private string engineStatus = "Checking…";

    /// <summary>The first showcase game's header art, when there is one.</summary>
    public Bitmap? HeroImage { get; } = ImageLoader.Load(services.Showcase.FirstOrDefault()?.HeaderPath);
    public bool HasHeroImage => HeroImage is not null;

    /// <summary>Navigation back into the shell, for pages Home links to.</summary>
    public Action<ViewModelBase> Go { get; } = go;

    public override Task ActivateAsync() => RefreshAsync();

    /// <summary>A chip passes its question; Enter and Send ask what is in the box.</summary>
    [RelayCommand]
    private async Task AskAsync(string? prompt)
    {
        var text = (prompt ?? QuickPromptText).Trim();
        if (text.Length == 0) return;
        if (prompt is null) QuickPromptText = "";
        await askQuick(text);
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        var engine = services.BrowserEngine.CheckRuntime();
        IsEngineReady = engine.IsAvailable;
        EngineStatus = engine.IsAvailable ? engine.EngineName + " " + engine.Version : engine.Detail;

        IsApiOnline = await services.Api.IsHealthyAsync();
        ApiStatus = IsApiOnline ? "Online · " + services.Api.BaseAddress : "Can't reach " + services.Api.BaseAddress;

        if (services.Ai is null)
        {
            IsAiOnline = false;
            AiStatus = services.AiConfigError ?? "TaltaTia AI isn't configured.";
            return;
        }
        var health = await services.Ai.CheckHealthAsync();
        IsAiOnline = health.IsHealthy;
        AiStatus = health.IsHealthy
            ? "Connected (" + health.ServerVersion + ") · " + services.Ai.Info.DefaultModel
            : $"TaltaTia AI isn't answering at {services.Ai.Info.Endpoint}" + (health.Detail is { Length: > 0 } d ? ": " + d : ".");
    }
}
