/*
 * A parts type row whose name and flags raise change notifications; Id is a plain property without
 * notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZenbeVo.Desktop.ViewModels;

public partial class PartsTypeViewModel : ObservableObject
{
    public int Id { get; set; }

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private bool _isKeepType;

    [ObservableProperty]
    private bool _isEnabled;
}
