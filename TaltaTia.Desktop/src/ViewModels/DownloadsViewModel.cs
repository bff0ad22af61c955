/*
 * A download queue that runs one job at a time. The queue creates a DownloadJob for each request
 * and starts it at once. A shared one-slot semaphore makes each job wait until the job before it
 * releases the slot. Progress updates a job only while it is Working, and Finished is raised after
 * every outcome.
 */
using System.Collections.ObjectModel;
using TaltaTia.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TaltaTia.Desktop.ViewModels;

public sealed partial class DownloadJob : ObservableObject
{
    /// <summary>
    /// RunAsync uses this one token both for waiting on the gate and for the work itself, so
    /// cancelling also works while the job is still queued.
    /// </summary>
    internal readonly CancellationTokenSource Cts = new();

    public DownloadJob(Guid gameId, string title, string kind)
    {
        GameId = gameId;
        Title = title;
        Kind = kind;
    }

    public Guid GameId { get; }
    public string Title { get; }
    public string Kind { get; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsActive), nameof(StateText), nameof(IsFailed))]
    public partial DownloadState State { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Percent))]
    public partial double Progress { get; set; }

    [ObservableProperty] public partial string Detail { get; set; } = "Waiting…";

    [ObservableProperty] public partial string? Error { get; set; }

    public bool IsActive => State is DownloadState.Queued or DownloadState.Working;
    public bool IsFailed => State == DownloadState.Failed;
    /// <summary>
    /// For example, a Progress of 0.4567 gives 45.7.
    /// </summary>
    public double Percent => Math.Round(Progress * 100, 1);

    public Task Completion { get; internal set; } = Task.CompletedTask;

    public string StateText => State switch
    {
        DownloadState.Queued => "Queued",
        DownloadState.Working => Kind == "Install" ? "Installing" : Kind == "Update" ? "Updating" : "Repairing",
        DownloadState.Done => Kind == "Install" ? "Installed" : Kind == "Update" ? "Updated" : "Repaired",
        DownloadState.Failed => "Failed",
        _ => "Cancelled",
    };

    [RelayCommand]
    public void Cancel()
    {
        // Finished jobs ignore Cancel, so their final state can't change.
        if (IsActive) Cts.Cancel();
    }

    internal void Report(InstallProgress p)
    {
        // Progress<T> posts reports asynchronously, so a report can arrive after the job has
        // finished. This guard drops such reports so they can't overwrite the final Progress of 1
        // and its detail text.
        if (State != DownloadState.Working) return;
        Progress = p.Fraction;
        Detail = $"{Format.Bytes(p.BytesDone)} of {Format.Bytes(p.BytesTotal)} · {p.FilesDone} of {p.FilesTotal} files";
    }
}

/// <summary>
/// The whole queue. Two downloads for the same game are the same install
/// running twice, so a second request joins the first.
/// </summary>
public sealed partial class DownloadsViewModel : ViewModelBase
{
    public ObservableCollection<DownloadJob> Jobs { get; } = [];

    /// <summary>
    /// This gate allows one job to hold the slot at a time. Every other job waits on it in
    /// RunAsync.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(initialCount: 1, maxCount: 1);

    public DownloadsViewModel()
    {
        // This handler covers only adds and removes. A job changing state doesn't touch the
        // collection, so RunAsync raises HasFinished itself.
        Jobs.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(HasFinished));
        };
    }

    public bool IsEmpty => Jobs.Count == 0;
    public bool HasFinished => Jobs.Any(j => !j.IsActive);

    /// <summary>Raised once a job is done, cancelled or failed.</summary>
    public event EventHandler<DownloadJob>? Finished;

    public DownloadJob? ActiveFor(Guid gameId) => Jobs.FirstOrDefault(j => j.GameId == gameId && j.IsActive);

    /// <summary>
    /// Queues <paramref name="work"/>. If the game is already downloading, that
    /// download is returned instead of starting a second copy of the same install.
    /// </summary>
    public DownloadJob Enqueue(
        Guid gameId, string title, string kind, Func<IProgress<InstallProgress>, CancellationToken, Task> work)
    {
        // Only an active job blocks a new one. A finished, failed or cancelled job for the same
        // game doesn't stop a fresh request.
        if (ActiveFor(gameId) is { } existing) return existing;

        var job = new DownloadJob(gameId, title, kind);
        Jobs.Insert(0, job);

        // Progress<T> captures the synchronization context of the caller of Enqueue and posts
        // job.Report there, not on the worker thread.
        var progress = new Progress<InstallProgress>(job.Report);
        // RunAsync starts immediately, and Completion lets callers await the job's outcome.
        job.Completion = RunAsync(job, progress, work);
        return job;
    }

    private async Task RunAsync(
        DownloadJob job, IProgress<InstallProgress> progress,
        Func<IProgress<InstallProgress>, CancellationToken, Task> work)
    {
        var ct = job.Cts.Token;
        // Cancelling while waiting throws before the gate is acquired. Releasing in that case
        // would exceed maxCount 1, so this flag limits the release to jobs that really entered.
        var entered = false;
        try
        {
            await _gate.WaitAsync(ct);
            entered = true;

            job.State = DownloadState.Working;
            job.Detail = "Preparing…";
            // The token passed to Task.Run only prevents the work from starting if it is already
            // cancelled. After that, cancellation depends on the work honouring ct.
            await Task.Run(() => work(progress, ct), ct);

            job.State = DownloadState.Done;
            job.Progress = 1;
            job.Detail = "Verified and ready to play";
        }
        catch (OperationCanceledException)
        {
            // This catches an OperationCanceledException from either the gate wait or the work.
            job.State = DownloadState.Cancelled;
            job.Detail = "Cancelled. Installing again resumes where it stopped.";
        }
        catch (Exception ex)
        {
            // Any other failure, such as a network request that fails outright, ends the job as
            // failed, so it never stays Working and blocks a fresh request for the game.
            job.State = DownloadState.Failed;
            job.Error = ex.Message;
            job.Detail = ex.Message;
        }
        finally
        {
            // The gate is released before Finished is raised, so the next queued job can begin
            // while listeners handle this one.
            if (entered) _gate.Release();
            OnPropertyChanged(nameof(HasFinished));
            Finished?.Invoke(this, job);
        }
    }

    [RelayCommand]
    public void ClearFinished()
    {
        // Jobs are copied into a list first, because removing items while enumerating the
        // collection itself would throw.
        foreach (var job in Jobs.Where(j => !j.IsActive).ToList()) Jobs.Remove(job);
    }
}
