namespace ZenbeVo.Desktop.Services;

/// <summary>
/// The progress shown while the program closes.
/// </summary>
public interface IClosingProgress
{
    Task ShowAsync();

    void Dismiss();
}
