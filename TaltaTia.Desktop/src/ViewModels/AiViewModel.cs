/*
 * Drives a chat panel that turns typed text, quick questions or a captured web page into prompts
 * streamed through one Conversation. Every request goes through AskAsync, which adds a user bubble
 * and an empty reply bubble, appends streamed pieces to the reply, and resets IsBusy, State and
 * the cancellation source in its finally block. ActivateAsync probes the browser engine, the
 * platform API and the AI service before the user chats. Page sharing needs the consent switch, an
 * open tab and a page-context service before anything is captured. Activity keeps a newest-first
 * log of these events.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Avalonia.Threading;
using TaltaTia.AI;
using TaltaTia.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PellaRo.Core.AIIntegration;

namespace TaltaTia.Desktop.ViewModels;

public sealed partial class AiViewModel : ViewModelBase
{
    private readonly AppServices _services;
    private readonly BrowserViewModel _browser;
    /// <summary>
    /// NewChat replaces this with a fresh instance built from the same system text and limit.
    /// </summary>
    private Conversation _conversation;
    /// <summary>
    /// Non-null only while AskAsync runs a request; Stop and NewChat use a null-conditional cancel,
    /// so they do nothing when idle.
    /// </summary>
    private CancellationTokenSource? _cts;

    [ObservableProperty] private string input = "";
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private bool isOnline;
    [ObservableProperty] private string status = "Checking TaltaTia AI…";
    [ObservableProperty] private bool allowPageContext;
    /// <summary>
    /// Moves to THINKING during a request and back to STANDBY or OFFLINE afterwards;
    /// CheckHealthAsync can also set it.
    /// </summary>
    [ObservableProperty] private string state = "STANDBY";
    [ObservableProperty] private bool apiOnline;

    [ObservableProperty] private string browserEngine = "";
    [ObservableProperty] private bool browserEngineOk;

    public AiViewModel(AppServices services, BrowserViewModel browser)
    {
        _services = services;
        _browser = browser;
        _conversation = new Conversation(
            "You are TaltaTia AI, the assistant built into the TaltaTia gaming platform. "
            + "You help with games, troubleshooting games and the launcher, the PellaRo browser, and game development. "
            + "You cannot run commands, install software or change files yourself: when something needs doing, "
            + "explain the steps and let the user decide. Be concise.", 48000);
    }

    public ObservableCollection<ChatItemViewModel> Messages { get; } = [];

    /// <summary>
    /// Both fall back to a dash when no AI service is configured.
    /// </summary>
    public string Model => _services.Ai?.Info.DefaultModel ?? "—";
    public string Endpoint => _services.Ai?.Info.Endpoint.ToString() ?? "—";
    public bool HasMessages => Messages.Count > 0;
    public int MessageCount => Messages.Count;
    public ObservableCollection<string> Activity { get; } = [];

    private void Log(string message)
    {
        // New entries go first and the loop trims from the end, so at most 40 remain; the 41st
        // insert drops the oldest.
        Activity.Insert(0, $"[{DateTime.Now:HH:mm:ss}] {message}");
        while (Activity.Count > 40)
            Activity.RemoveAt(Activity.Count - 1);
    }

    public override async Task ActivateAsync()
    {
        // Unsubscribing first keeps a single handler even if ActivateAsync runs more than once, so
        // notifications aren't raised twice.
        Messages.CollectionChanged -= OnMessagesChanged;
        Messages.CollectionChanged += OnMessagesChanged;
        var engine = _services.BrowserEngine.CheckRuntime();
        BrowserEngineOk = engine.IsAvailable;
        // When the engine is unavailable, the label shows its runtime state instead of name and
        // version.
        BrowserEngine = engine.IsAvailable
            ? engine.EngineName + " " + engine.Version
            : engine.State.ToString();
        // This check can't be cancelled from the panel, and the AI health check starts only after
        // it finishes.
        ApiOnline = await _services.Api.IsHealthyAsync(CancellationToken.None);
        await CheckHealthAsync();
    }

    /// <summary>
    /// Messages raises no change notices for the two computed properties, so they are raised here
    /// on every add, remove or clear.
    /// </summary>
    private void OnMessagesChanged(object? s, NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged(nameof(HasMessages));
        OnPropertyChanged(nameof(MessageCount));
    }

    [RelayCommand]
    public async Task CheckHealthAsync()
    {
        // With no AI service, the configuration error is shown if there is one; State is left as
        // it was.
        if (_services.Ai is null)
        {
            IsOnline = false;
            Status = _services.AiConfigError ?? "TaltaTia AI isn't configured.";
            return;
        }

        var health = await _services.Ai.CheckHealthAsync();
        IsOnline = health.IsHealthy;
        State = health.IsHealthy ? "STANDBY" : "OFFLINE";
        Log(health.IsHealthy
            ? "Health OK · " + health.ServerVersion
            : $"Health {health.State} · {_services.Ai.Info.Endpoint}");
        // Healthy and Unreachable get their own text; any other state shows the service's detail
        // string.
        Status = health.State switch
        {
            AiHealthState.Healthy =>
                "Connected to TaltatiaLLM (" + health.ServerVersion + ") · " + _services.Ai.Info.DefaultModel,
            AiHealthState.Unreachable =>
                $"TaltatiaLLM isn't running at {_services.Ai.Info.Endpoint}. Start its server "
                + "(E:\\TaltatiaLLM\\scripts\\serve_taltatia.cmd); TaltaTia never starts GPU work on its own.",
            _ => "TaltaTia AI reported a problem: " + health.Detail
        };
    }

    [RelayCommand]
    public Task SendAsync()
    {
        // Whitespace-only input is ignored and left in the box; otherwise the box is cleared and
        // the same text is both shown and sent.
        var text = Input.Trim();
        if (text.Length == 0) return Task.CompletedTask;
        Input = "";
        return AskAsync(text, text);
    }

    /// <summary>
    /// Same path as SendAsync for text passed in, leaving Input untouched.
    /// </summary>
    public Task AskQuickAsync(string text)
        => string.IsNullOrWhiteSpace(text) ? Task.CompletedTask : AskAsync(text, text);

    [RelayCommand]
    public void Stop()
    {
        _cts?.Cancel();
    }

    [RelayCommand]
    public void NewChat()
    {
        // Signals any running request to stop before the history and bubbles are cleared.
        _cts?.Cancel();
        _conversation = new Conversation(
            "You are TaltaTia AI, the assistant built into the TaltaTia gaming platform. You help with games, troubleshooting games and the launcher, the PellaRo browser, and game development. You cannot run commands, install software or change files yourself: when something needs doing, explain the steps and let the user decide. Be concise.", 48000);
        Messages.Clear();
    }

    [RelayCommand]
    public Task SummarizePageAsync() => SharePageAsync(PageContextKind.PageText);

    [RelayCommand]
    public Task ExplainSelectionAsync() => SharePageAsync(PageContextKind.Selection);

    private async Task SharePageAsync(PageContextKind kind)
    {
        // Checks run in order (tab, consent switch, service), so the first missing one decides the
        // status message.
        var tab = _browser.SelectedTab;
        if (tab is null)
        {
            Status = "Open a page in PellaRo first.";
            return;
        }

        // The toggle is the real consent boundary; the command click only adds the user action.
        if (!AllowPageContext)
        {
            Status = "Switch on \"Let TaltaTia AI read the page when I ask\" to share this page.";
            return;
        }

        if (_services.PageContext is null)
        {
            Status = "Sharing pages isn't available on this platform yet.";
            return;
        }

        BrowserPageContext context;
        try
        {
            // Consent is tied to this tab's id as a user action; any capture failure becomes a
            // status message and nothing is sent.
            context = await _services.PageContext.CaptureAsync(
                tab.Tab,
                kind,
                UserConsent.FromUserAction(tab.Tab.Id, null));
        }
        catch (Exception exception)
        {
            Status = "Couldn't read the page: " + exception.Message;
            return;
        }

        // Logged before the selection check, so an empty selection still leaves a share entry.
        Log("User shared " + (kind == PageContextKind.PageText ? "page text" : "selection") + " from " + context.Url);

        if (kind == PageContextKind.PageText)
        {
            // The bubble shows only the title, while the model receives title, address and page
            // text below a dashed separator.
            await AskAsync("Summarize this page: " + context.Title,
                $"Summarize this web page for me.\nTitle: {context.Title}\nAddress: {context.Url}\n---\n{context.Text}");
        }
        else
        {
            // Selection can only be judged after capture, since it is read from the page.
            if (string.IsNullOrWhiteSpace(context.SelectedText))
            {
                Status = "Select some text on the page first.";
                return;
            }
            await AskAsync("Explain the selected text",
                "Explain this text from " + context.Url + " in plain words:\n---\n" + context.SelectedText);
        }
    }

    private async Task AskAsync(string shown, string prompt)
    {
        if (_services.Ai is null)
        {
            Status = _services.AiConfigError ?? "TaltaTia AI isn't configured.";
            return;
        }
        // A request made while another runs is dropped silently, with no bubble added.
        if (IsBusy) return;

        IsBusy = true;
        State = "THINKING";
        Log("Request → " + _services.Ai.Info.DefaultModel);
        Messages.Add(new ChatItemViewModel(true, shown));
        // The empty reply bubble is added first so streamed text has a target; pieces arriving off
        // the UI thread are posted to it, so Text changes only on the UI thread.
        var reply = new ChatItemViewModel(false, "");
        Messages.Add(reply);
        _cts = new CancellationTokenSource();
        try
        {
            await _conversation.SendAsync(_services.Ai, prompt, delta =>
            {
                if (Dispatcher.UIThread.CheckAccess()) reply.Text += delta;
                else Dispatcher.UIThread.Post(() => reply.Text += delta);
            }, _cts.Token);
            // A completed stream marks the service online even if the last health check said
            // otherwise.
            IsOnline = true;
            Log($"Reply complete · {reply.Text.Length} chars");
        }
        catch (OperationCanceledException)
        {
            // Partial text stays and the marker is appended, e.g. "Hello wor [stopped]".
            reply.Text += " [stopped]";
            Log("Stopped by user");
        }
        catch (AiProviderException exception)
        {
            // Keep whatever streamed in, then explain what went wrong in plain words.
            reply.IsError = true;
            Log("Error: " + exception.Message);
            // With "Partial" streamed and the message "Timeout", the bubble reads "Partial", a
            // blank line, then "Timeout"; with nothing streamed it reads just "Timeout".
            reply.Text = string.IsNullOrEmpty(reply.Text)
                ? exception.Message
                : reply.Text + "\n\n" + exception.Message;
            await CheckHealthAsync();
        }
        finally
        {
            IsBusy = false;
            // Only THINKING is reset, so OFFLINE set by the error path's health check survives;
            // otherwise IsOnline picks STANDBY or OFFLINE.
            if (State == "THINKING") State = IsOnline ? "STANDBY" : "OFFLINE";
            _cts.Dispose();
            _cts = null;
        }
    }

    /// <summary>
    /// Runs on every change of the consent switch, so each toggle is logged.
    /// </summary>
    partial void OnAllowPageContextChanged(bool value)
        => Log(value ? "Page sharing switched on by user" : "Page sharing switched off");
}

public sealed partial class ChatItemViewModel(bool isUser, string text) : ObservableObject
{
    /// <summary>
    /// Fixed at construction; Who derives the bubble's label from it.
    /// </summary>
    public bool IsUser { get; } = isUser;
    public string Who => IsUser ? "You" : "TaltaTia AI";

    /// <summary>
    /// Observable so each streamed piece updates the bubble; IsError is set only by AskAsync's
    /// provider-error branch.
    /// </summary>
    [ObservableProperty] private string text = text;
    [ObservableProperty] private bool isError;
}
