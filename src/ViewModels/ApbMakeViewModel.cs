using CommunityToolkit.Mvvm.ComponentModel;

namespace ZenbeVo.Desktop.ViewModels;

/// <summary>
/// APB manufacturer catalog row.
/// </summary>
public partial class ApbMakeViewModel : ObservableObject
{
    /// <summary>
    /// The name is set once at creation; only the selection changes afterwards.
    /// </summary>
    public string Name { get; init; } = string.Empty;

    [ObservableProperty]
    private bool _isSelected;
}
