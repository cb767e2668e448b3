namespace ZenbeVo.Desktop.Services;

/// <summary>
/// The timed upload of recent estimates to the server, used while auto push is off.
/// </summary>
public interface IScheduledPartsProcessor
{
    Task StartAsync(CancellationToken token);

    Task StopAsync();
}
