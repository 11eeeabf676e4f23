/*
 * Loads the XAML layout shared by the sidebar module placeholders and has no logic of its own.
 */
using System.Windows.Controls;

namespace Evdebex.App.Views;

/// <summary>
/// Code-behind for the sidebar module placeholders. All layout lives in the XAML.
/// </summary>
public partial class PlaceholderPage : UserControl
{
    public PlaceholderPage() => InitializeComponent();
}
