/*
 * Loads the Tools page's XAML layout and holds no other logic.
 */
using System.Windows.Controls;

namespace Evdebex.App.Views;

/// <summary>
/// Code-behind for the OxOptimize page. All layout lives in the XAML.
/// </summary>
public partial class ToolsPage : UserControl
{
    public ToolsPage() => InitializeComponent();
}
