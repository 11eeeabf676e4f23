/*
 * Keeps the Home page's metric grid readable by switching it between four and two columns whenever
 * the page width crosses FourColumnMinWidth.
 */
using System.Windows;
using System.Windows.Controls;

namespace Evdebex.App.Views;

/// <summary>
/// Code-behind for the Home page — the metrics overview.
/// </summary>
public partial class HomePage : UserControl
{
    /// <summary>Below this width four metric cards would be too narrow to read; fall back to 2/row.</summary>
    private const double FourColumnMinWidth = 840;

    public HomePage()
    {
        InitializeComponent();
        SizeChanged += OnSizeChanged;
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        int columns = e.NewSize.Width >= FourColumnMinWidth ? 4 : 2;
        // For example, a width of 900 gives 4 columns and 839.5 gives 2; the check skips the write
        // when the count is unchanged.
        if (MetricsGrid.Columns != columns) MetricsGrid.Columns = columns;
    }
}
