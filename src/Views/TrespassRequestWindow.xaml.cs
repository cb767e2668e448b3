/*
 * A dialog for a TrespassRequestViewModel. It follows DataContext changes so that only the current
 * view model's CloseRequested can end the dialog, and it refuses to close while the view model is
 * busy. A PasswordBox and a TextBox share the card number, and a checkbox swaps between them to
 * show or hide it.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using ZenbeVo.Desktop.ViewModels;

namespace ZenbeVo.Desktop.Views;

public partial class TrespassRequestWindow : Window
{
    public TrespassRequestWindow()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        Closing += OnClosing;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unsubscribing the old view model stops a replaced view model from closing this dialog.
        if (e.OldValue is TrespassRequestViewModel oldViewModel)
        {
            oldViewModel.CloseRequested -= OnCloseRequested;
        }

        if (e.NewValue is TrespassRequestViewModel viewModel)
        {
            viewModel.CloseRequested += OnCloseRequested;
        }
    }

    private void OnCloseRequested(object? sender, bool submitted)
    {
        // Setting DialogResult on a window that is not showing as a dialog raises an exception in
        // WPF, so late requests are ignored.
        if (!IsLoaded || !IsVisible)
        {
            return;
        }

        // Setting DialogResult closes the window, which OnClosing still cancels while the view
        // model is busy.
        DialogResult = submitted;
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (DataContext is TrespassRequestViewModel viewModel && viewModel.IsBusy)
        {
            e.Cancel = true;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is TrespassRequestViewModel viewModel && viewModel.IsBusy)
        {
            return;
        }

        DialogResult = false;
    }

    private void CardNumberBox_OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is TrespassRequestViewModel viewModel &&
            sender is PasswordBox passwordBox)
        {
            // PasswordBox.Password cannot be data-bound, so it is copied into the view model on
            // each change.
            viewModel.CardNumber = passwordBox.Password;
        }
    }

    private void ShowCardNumberCheckBox_OnChanged(object sender, RoutedEventArgs e)
    {
        // Guards against the handler running before both named boxes exist.
        if (CardNumberBox is null ||
            CardNumberTextBox is null ||
            sender is not CheckBox checkBox)
        {
            return;
        }

        if (checkBox.IsChecked == true)
        {
            CardNumberTextBox.Text = CardNumberBox.Password;
            CardNumberBox.Visibility = Visibility.Collapsed;
            CardNumberTextBox.Visibility = Visibility.Visible;
            CardNumberTextBox.Focus();
            CardNumberTextBox.CaretIndex = CardNumberTextBox.Text.Length;
        }
        else
        {
            // Setting Password raises PasswordChanged, which also copies the text into the view
            // model.
            CardNumberBox.Password = CardNumberTextBox.Text;
            CardNumberTextBox.Visibility = Visibility.Collapsed;
            CardNumberBox.Visibility = Visibility.Visible;
            CardNumberBox.Focus();
        }
    }
}
