/*
 * A dialog listing the estimations passed in. Double-clicking a selected row stores that
 * estimation in SelectedEstimation and sets DialogResult to true, which closes the dialog.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZenbeVo.Desktop.Models;

namespace ZenbeVo.Desktop.Views;

public partial class EstimateSearchResultsWindow : Window
{
    public Estimation? SelectedEstimation { get; private set; }

    public EstimateSearchResultsWindow(IReadOnlyList<Estimation> estimations)
    {
        InitializeComponent();
        DataContext = estimations;
    }

    private void ResultsList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A double-click with nothing selected leaves the dialog open.
        if (ResultsList.SelectedItem is Estimation estimation)
        {
            SelectedEstimation = estimation;
            DialogResult = true;
        }
    }
}
