/*
 * Defines ProcessType, an enum of three named values.
 */
namespace ZenbeVo.Desktop.ViewModels;

/// <summary>
/// No values are assigned, so Include is 0 and reordering changes every number.
/// </summary>
public enum ProcessType
{
    Include,
    Not_To_Order,
    Not_To_Change
}
