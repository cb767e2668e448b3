namespace ZenbeVo.Desktop.Services;

/// <summary>
/// Identifies this computer to the server.
/// </summary>
public interface IHardwareInfoService
{
    string GetMachineId();
}
