namespace ZenbeVo.Desktop.Services;

/// <summary>
/// The saved auto-push checkpoint: the file time of the last fully processed estimate group.
/// </summary>
public interface IAutoPushProgressStore
{
    long LastFileTimeUtcTicks { get; }

    void RecordUploadCompletion();

    void Clear();

    void Complete(long fileTimeUtcTicks);
}
