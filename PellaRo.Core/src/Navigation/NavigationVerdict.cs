namespace PellaRo.Core.Navigation;

public enum NavigationVerdict
{
    Allow,
    /// <summary>Goes ahead only once the user agrees.</summary>
    Confirm,
    /// <summary>A scheme that launches another app (mailto: and the like).</summary>
    DeniedProtocol,
    /// <summary>Not a usable address, or one a page may not open in the browser.</summary>
    Denied,
}
