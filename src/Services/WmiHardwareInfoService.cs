using System.Management;
using System.Runtime.InteropServices;

namespace ZenbeVo.Desktop.Services;

/// <summary>
/// Identifies this computer by the UUID that WMI reports for its system product. The ID is read
/// once and kept, since view models ask for it on the UI thread; when WMI fails or gives nothing,
/// the computer's name serves instead.
/// </summary>
public sealed class WmiHardwareInfoService : IHardwareInfoService
{
    private readonly Lazy<string> _machineId = new(ReadMachineId);

    public string GetMachineId() => _machineId.Value;

    private static string ReadMachineId()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct");
            using var results = searcher.Get();
            foreach (var item in results)
            {
                using (item)
                {
                    var uuid = item["UUID"]?.ToString()?.Trim();
                    if (!string.IsNullOrEmpty(uuid))
                    {
                        return uuid;
                    }
                }
            }
        }
        catch (Exception ex) when (ex is ManagementException or COMException or PlatformNotSupportedException or UnauthorizedAccessException)
        {
            // Falls through to the computer's name.
        }

        return Environment.MachineName;
    }
}
