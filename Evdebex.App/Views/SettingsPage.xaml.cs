/*
 * Loads the Settings page's XAML layout and holds no other logic.
 */
using System.Windows.Controls;

namespace Evdebex.App.Views;

/// <summary>
/// Code-behind for the Settings page. All layout lives in the XAML.
/// </summary>
public partial class SettingsPage : UserControl
{
    public SettingsPage() => InitializeComponent();
}
