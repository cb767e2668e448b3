using System.Windows;
using ZenbeVo.Desktop.Models;

namespace ZenbeVo.Desktop.Services;

/// <summary>
/// Shows the server's promotional message on its schedule.
/// </summary>
public interface IPromotionalMessageScheduler
{
    /// <summary>Returns once the schedule loop is running; with no settings it does nothing.</summary>
    Task StartAsync(MessageSettings? settings, Window owner, CancellationToken cancellationToken);

    /// <summary>Ends the loop and closes an open popup.</summary>
    Task StopAsync();
}
