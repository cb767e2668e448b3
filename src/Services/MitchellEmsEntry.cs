/*
 * Holds the observable state of one job loaded from a file, so the UI can bind to its status,
 * retry flag, saved folder and loaded estimate through generated change notifications. An entry
 * stays in the pending list until it is dismissed or an estimate is loaded.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ZenbeVo.Desktop.Models;

namespace ZenbeVo.Desktop.Services;

internal sealed partial class MitchellEmsEntry : ObservableObject
{
    public MitchellEmsEntry(MitchellEmsJob job, string fileName)
    {
        Id = job.JobId;
        // Only the exact, case-sensitive value "scanned" marks the entry as scanned.
        IsScanned = job.DocumentType == "scanned";
        FileName = fileName;
        Job = job;
        // Starts as an already finished task, so awaiting it before any work is assigned returns
        // at once.
        Completion = Task.CompletedTask;
        _status = "";
    }

    public Guid Id { get; }
    internal bool IsScanned { get; }
    public string FileName { get; }
    internal MitchellEmsJob Job { get; set; }
    internal Task Completion { get; set; }
    public bool CompletedSuccessfully => LoadedEstimate != null;
    /// <summary>
    /// ShowInPendingList is computed from this field, so its change must also be raised here for
    /// bound views to refresh.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowInPendingList))]
    private Estimation? _loadedEstimate;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowInPendingList))]
    private bool _isDismissed;
    [ObservableProperty]
    private string _status;
    [ObservableProperty]
    private bool _canRetry;
    [ObservableProperty]
    private string? _savedFolder;
    public bool ShowInPendingList => !IsDismissed && !CompletedSuccessfully;
}
