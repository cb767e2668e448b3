/*
 * Three possible ends of automatic registration: cancelled, registered or manual.
 */
namespace ZenbeVo.Desktop.ViewModels;

public enum AutoRegistrationOutcome
{
    Cancelled,
    Registered,
    Manual
}
