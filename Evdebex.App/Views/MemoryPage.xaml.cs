/*
 * Loads the Memory page's XAML layout and holds no other logic.
 */
using System.Windows.Controls;

namespace Evdebex.App.Views;

/// <summary>
/// Code-behind for the Memory page. All layout lives in the XAML.
/// </summary>
public partial class MemoryPage : UserControl
{
    public MemoryPage() => InitializeComponent();
}
