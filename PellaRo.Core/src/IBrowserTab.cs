namespace PellaRo.Core;

/// <summary>One tab of a session.</summary>
public interface IBrowserTab
{
    Guid Id { get; }
    string Title { get; }
    string Url { get; }
    /// <summary>The last status line, such as a load failure.</summary>
    string Status { get; }
    bool IsLoading { get; }
    bool CanGoBack { get; }
    bool CanGoForward { get; }

    /// <summary>Raised when any of the state above changes.</summary>
    event EventHandler? Changed;
    event EventHandler<NavigationResult>? NavigationCompleted;

    /// <summary>Goes to an address or, for other input, a search.</summary>
    void Navigate(string input);
    void GoBack();
    void GoForward();
    void Reload();
    void Stop();
    void GoHome();
}
