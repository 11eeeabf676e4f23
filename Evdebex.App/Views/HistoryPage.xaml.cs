/*
 * Loads the History page's XAML layout and has no logic of its own.
 */
using System.Windows.Controls;
using Evdebex.App.ViewModels;

namespace Evdebex.App.Views;

/// <summary>
/// Code-behind for the History page — the session operation log.
/// </summary>
public partial class HistoryPage : UserControl
{
    public HistoryPage() => InitializeComponent();
}
