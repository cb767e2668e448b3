/*
 * Hosts the registration dialog. Success, manual entry and cancel all close it the same way, so
 * DialogResult doesn't tell the caller which outcome occurred.
 */
using System.Windows;
using ZenbeVo.Desktop.ViewModels;

namespace ZenbeVo.Desktop.Views;

public partial class AutoRegistrationWindow : Window
{
    public AutoRegistrationWindow(AutoRegistrationViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.OnRegistrationSuccess = CloseWithResult;
        viewModel.OnManual = CloseWithResult;
        viewModel.OnCancel = CloseWithResult;
    }

    private void CloseWithResult()
    {
        // Ignored before load; if the window wasn't shown as a dialog, setting DialogResult throws
        // and a plain Close is used instead.
        if (!IsLoaded)
        {
            return;
        }

        try
        {
            DialogResult = true;
        }
        catch (InvalidOperationException)
        {
            Close();
        }
    }
}
