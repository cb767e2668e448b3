/*
 * Registration form window; its only code closes the window when Cancel is clicked.
 */
using System.Windows;

namespace ZenbeVo.Desktop.Views;

public partial class RegistrationWindow : Window
{
    public RegistrationWindow()
    {
        InitializeComponent();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
