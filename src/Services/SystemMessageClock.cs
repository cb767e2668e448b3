/*
 * Supplies IMessageClock with the local time from DateTime.Now.
 */
namespace ZenbeVo.Desktop.Services;

public sealed class SystemMessageClock : IMessageClock
{
    public DateTime Now => DateTime.Now;
}
