/*
 * Declares two asynchronous upgrade checks for a client, station and machine, one with a force
 * flag and one carrying a license message; each returns an upgrade outcome.
 */
using System.Threading.Tasks;
using System.Windows;

namespace ZenbeVo.Desktop.Services;

public interface IWorkstationUpgradeCoordinator
{
    Task<WorkstationUpgradeOutcome> CheckAsync(string client, string station, string machineId, bool force, Window? owner = null);
    Task<WorkstationUpgradeOutcome> PromptRequiredAsync(string client, string station, string machineId, string licenseMessage, Window? owner = null);
}
