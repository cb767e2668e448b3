/*
 * Code-behind for the adjustment editor, linking view model requests to window actions and
 * managing edits in the line-item grid. The close and focus events of the view model are hooked
 * through DataContextChanged, which unhooks any previous view model. Their handlers are queued on
 * the dispatcher rather than run inline. Closing the window prompts first when applied adjustments
 * have not been pushed. The grid handlers allow Type-column edits only when that column isn't
 * read-only, open the type dropdown as soon as editing starts, and commit both cell and row when a
 * dropdown closes.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Win32;
using ZenbeVo.Desktop.Helpers;
using ZenbeVo.Desktop.Models;
using ZenbeVo.Desktop.ViewModels;

namespace ZenbeVo.Desktop.Views;

public partial class AdjustmentWindow : Window
{
    public AdjustmentWindow(AdjustmentViewModel viewModel)
    {
        InitializeComponent();
        // Subscribed before DataContext is assigned, so the constructor's own view model also gets
        // its events hooked.
        DataContextChanged += OnDataContextChanged;
        DataContext = viewModel;
        Closing += ConfirmCloseWithUnpushedChanges;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is AdjustmentViewModel oldViewModel)
        {
            oldViewModel.CloseRequested -= OnCloseRequested;
            oldViewModel.FocusRequested -= OnFocusRequested;
        }

        if (e.NewValue is AdjustmentViewModel newViewModel)
        {
            newViewModel.CloseRequested += OnCloseRequested;
            newViewModel.FocusRequested += OnFocusRequested;
        }
    }

    private void OnCloseRequested(object? sender, EventArgs e)
    {
        // Close is queued rather than called inline, so it runs only after the code raising the
        // event has returned.
        Dispatcher.BeginInvoke(new Action(Close));
    }

    /// <summary>
    /// Focus is queued too, and SelectAll makes typing replace the current value; an unlisted
    /// target does nothing.
    /// </summary>
    private void OnFocusRequested(object? sender, AdjustmentViewModel.AdjustmentFocusTarget target)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            switch (target)
            {
                case AdjustmentViewModel.AdjustmentFocusTarget.RoId:
                    RoIdBox.Focus();
                    RoIdBox.SelectAll();
                    break;
                case AdjustmentViewModel.AdjustmentFocusTarget.EstimateId:
                    EstimateIdBox.Focus();
                    EstimateIdBox.SelectAll();
                    break;
                case AdjustmentViewModel.AdjustmentFocusTarget.ShopDiscount:
                    ShopDiscountBox.Focus();
                    ShopDiscountBox.SelectAll();
                    break;
            }
        }));
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        SyncIncludeAllButtonWidth();

        // The RO id box gets initial focus only when that value is still blank.
        if (DataContext is AdjustmentViewModel viewModel &&
            string.IsNullOrWhiteSpace(viewModel.RoId))
        {
            RoIdBox.Focus();
        }
    }

    private void ConfirmCloseWithUnpushedChanges(object? sender, CancelEventArgs e)
    {
        // The prompt appears only when there are unpushed changes; any answer other than OK
        // cancels the close, including closes requested by the view model.
        if (DataContext is AdjustmentViewModel { HasUnpushedChanges: true }
            &&
            MessageBox.Show(Loc.Get("ms_adj_close_unpushed", "Adjustments were applied but have not been pushed. Closing will lose these changes."),
                Loc.Get("tt_confirm_close", "Confirm Close"),
                MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
        {
            e.Cancel = true;
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private async void ImportPdf_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not AdjustmentViewModel viewModel)
        {
            return;
        }

        var dialog = new OpenFileDialog
        {
            Title = Loc.Get("ms_select_estimate_pdf", "Select estimate PDF"),
            Filter = Loc.Get("tt_pdf_file_filter", "Estimate PDF Files") + " (*.pdf)|*.pdf|All files (*.*)|*.*"
        };
        // If the file dialog is cancelled, no import starts.
        if (dialog.ShowDialog(this) == true)
        {
            await viewModel.ImportEstimatePdfAsync(dialog.FileName);
        }
    }

    private async void LineItemsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-clicking the Type column enters edit mode unless it is read-only; double-clicking
        // the Source column opens inventory matches for the selected row.
        if (LineItemsGrid.CurrentColumn == TypeColumn)
        {
            if (DataContext is AdjustmentViewModel viewModel && !viewModel.IsTypeColumnReadOnly)
            {
                LineItemsGrid.BeginEdit();
            }
            return;
        }
        else if (DataContext is AdjustmentViewModel viewModel && LineItemsGrid.CurrentColumn == SourceColumn)
        {
            if (LineItemsGrid.SelectedItem is not LineItemModel item)
            {
                return;
            }

            await viewModel.ShowInventoryMatchesAsync(item);
        }
    }

    private void LineItemsGrid_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
    {
        // This also blocks Type edits started by keyboard or single click, not only those from the
        // double-click handler.
        if (e.Column == TypeColumn)
        {
            if (DataContext is AdjustmentViewModel viewModel && viewModel.IsTypeColumnReadOnly)
            {
                e.Cancel = true;
            }
        }
    }

    private void TypeComboBox_Loaded(object sender, RoutedEventArgs e)
    {
        // Open the dropdown immediately after the ComboBox enters edit mode
        if (sender is ComboBox comboBox)
        {
            // Opening the dropdown on load saves a second click once the cell enters edit mode.
            comboBox.IsDropDownOpen = true;
        }
    }

    private void TypeComboBox_DropDownClosed(object? sender, EventArgs e)
    {
        if (sender is ComboBox comboBox
            && comboBox.DataContext is LineItemModel lineItem
            && comboBox.SelectedItem is PartsType selectedType)
        {
            // The chosen type is applied through ApplyConfiguredType before the commits, so the
            // row leaves edit mode with that type already applied.
            lineItem.ApplyConfiguredType(selectedType);
        }

        LineItemsGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        LineItemsGrid.CommitEdit(DataGridEditingUnit.Row, true);
    }

    private void ActionComboBox_DropDownClosed(object sender, EventArgs e)
    {
        LineItemsGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        LineItemsGrid.CommitEdit(DataGridEditingUnit.Row, true);
    }

    private void QtyComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // AddedItems is checked so that a selection being cleared is ignored; rows without an
        // ordered quantity aren't reported.
        if (e.AddedItems.Count > 0 && DataContext is AdjustmentViewModel viewModel &&
            sender is ComboBox comboBox &&
            comboBox.DataContext is LineItemModel lineItem &&
            comboBox.SelectedItem is int quantity &&
            lineItem.HasOrderedQuantity)
        {
            viewModel.NotifyQuantitySelection(lineItem, quantity);
        }
    }

    private void LineItemsGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        SyncIncludeAllButtonWidth();
    }

    private void SyncIncludeAllButtonWidth()
    {
        // Returns early if either named element isn't set yet.
        if (ActionColumn == null || IncludeAllButton == null) return;
        double desiredWidth = ActionColumn.ActualWidth;
        // Before layout ActualWidth is 0, so the declared absolute width is used, or 100
        // otherwise. Example: ActualWidth 120 gives 116; 60 gives 56, which is raised to 72; the
        // fallback of 100 gives 96.
        if (desiredWidth <= 0)
        {
            desiredWidth = ActionColumn.Width.IsAbsolute ? ActionColumn.Width.Value : 100;
        }
        IncludeAllButton.MinWidth = Math.Max(desiredWidth - 4, 72);
        IncludeAllButton.Width = Math.Max(desiredWidth - 4, 72);
    }
}
