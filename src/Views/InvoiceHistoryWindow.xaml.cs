/*
 * Code-behind that binds the invoice history view model and limits typing in the invoice-number
 * box to digits.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZenbeVo.Desktop.ViewModels;

namespace ZenbeVo.Desktop.Views;

public partial class InvoiceHistoryWindow : Window
{
    public InvoiceHistoryWindow(InvoiceHistoryViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    /// <summary>Matches non-digit text, which the invoice-number box rejects.</summary>
    private static readonly Regex NonDigitRegex = new Regex("[^0-9]+");

    private void InvoiceNumber_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Marking the event handled cancels the typed text if it contains any non-digit, so "7" is
        // accepted and "a" is dropped.
        e.Handled = NonDigitRegex.IsMatch(e.Text);
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}
