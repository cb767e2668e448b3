namespace ZenbeVo.Desktop.ViewModels;

/// <summary>
/// How automatic registration ended: cancelled, registered, or falling back to manual.
/// </summary>
public enum AutoRegistrationOutcome
{
    Cancelled,
    Registered,
    Manual
}

/// <summary>
/// How an item is handled in processing.
/// </summary>
public enum ProcessType
{
    Include,
    Not_To_Order,
    Not_To_Change
}
