namespace PellaRo.Core.Downloads;

public enum DownloadDecision
{
    Allow,
    /// <summary>Proceeds, with a warning: the file can run programs when opened.</summary>
    NeedsOpenWarning,
    /// <summary>Cancelled.</summary>
    Block,
}
