/*
 * The stages a download job passes through. Queued comes first, so a new job reads as waiting
 * (and active) before it holds the queue's slot.
 */
namespace TaltaTia.Desktop.ViewModels;

public enum DownloadState
{
    Queued,
    Working,
    Done,
    Failed,
    Cancelled,
}
