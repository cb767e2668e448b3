/*
 * Code-behind for the issue-invoice window. It exposes and binds the view model, and sets the view
 * model's CloseAction to this window's Close. It saves and restores bounds through the preferences
 * service. It also supplies a digits-only filter for any text box wired to
 * DigitsOnly_PreviewTextInput.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZenbeVo.Desktop.Helpers;
using ZenbeVo.Desktop.Models;
using ZenbeVo.Desktop.Services;
using ZenbeVo.Desktop.ViewModels;
using WpfTextBox = System.Windows.Controls.TextBox;

namespace ZenbeVo.Desktop.Views;

public partial class IssueInvoiceWindow : Window
{
    public IssueInvoiceWindow(IssueInvoiceViewModel viewModel, IPreferencesService preferencesService)
    {
        InitializeComponent();
        ViewModel = viewModel;
        DataContext = viewModel;
        viewModel.CloseAction = Close;
        WindowBoundsManager.Bind(this, preferencesService);
    }

    /// <summary>Matches non-digit text, which digits-only boxes reject.</summary>
    private static readonly Regex NonDigitRegex = new Regex("[^0-9]+");

    /// <summary>
    /// The issue invoice view model.
    /// </summary>
    public IssueInvoiceViewModel ViewModel { get; }

    private void DigitsOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Typed text is cancelled if it contains any non-digit character. Digit-only text reaches
        // the box unchanged.
        e.Handled = NonDigitRegex.IsMatch(e.Text);
    }
}
