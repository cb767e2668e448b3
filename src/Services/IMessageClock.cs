namespace ZenbeVo.Desktop.Services;

/// <summary>
/// The promotional message scheduler's clock.
/// </summary>
public interface IMessageClock
{
    /// <summary>The local time now.</summary>
    DateTime Now { get; }
}
