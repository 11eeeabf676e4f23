/*
 * Keeps the Network page's ScrollViewer at the top in two cases: when the view model's SelectedTab
 * changes, and the first time IsLoading turns false after the page loads. Attach moves a single
 * PropertyChanged subscription to the current NetworkViewModel on every DataContext change and
 * drops it on Unloaded. Loaded attaches the data context's model again and re-arms the one-shot
 * flag that gates the after-load scroll.
 */
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Threading;
using Evdebex.App.ViewModels;

namespace Evdebex.App.Views;

/// <summary>
/// Code-behind for the Network page. All layout lives in XAML; this file only composes the page and
/// resets its scroll to the top when the selected tab changes or when loading finishes after the
/// page is shown (the ScrollViewer's offset would otherwise persist).
/// </summary>
public partial class NetworkPage : UserControl
{
    /// <summary>Current view model, so the stale one can be detached when the data context changes.</summary>
    private NetworkViewModel? _vm;

    /// <summary>Set each time the page loads; armed so the first scroll follows the initial load.</summary>
    private bool _scrollAfterLoad = true;

    public NetworkPage()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        // The page lives in a cached host, so "shown/hidden" is Loaded/Unloaded, not Initialized.
        // The data context is unchanged when the page comes back, so Loaded attaches it again.
        Loaded += (_, _) =>
        {
            _scrollAfterLoad = true;
            Attach(DataContext as NetworkViewModel);
        };
        Unloaded += (_, _) => Attach(null);
    }

    /// <summary>
    /// A data context of any other type yields null, so the page only detaches.
    /// </summary>
    private void OnDataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e) =>
        Attach(e.NewValue as NetworkViewModel);

    private void Attach(NetworkViewModel? vm)
    {
        // Unsubscribing the previous model first keeps at most one subscription, and stops a
        // replaced model from holding this page through its event.
        if (_vm is not null) _vm.PropertyChanged -= OnViewModelPropertyChanged;
        _vm = vm;
        if (_vm is not null) _vm.PropertyChanged += OnViewModelPropertyChanged;
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(NetworkViewModel.SelectedTab))
        {
            // Switching sections swaps the content but leaves the offset; come back to the top.
            Scroller.ScrollToTop();
        }
        else if (e.PropertyName == nameof(NetworkViewModel.IsLoading))
        {
            // Once data has arrived for a shown page, start from the top rather than wherever the
            // placeholder content happened to put the offset.
            if (_vm is { IsLoading: false } && _scrollAfterLoad)
            {
                // Cleared before scrolling, so later IsLoading changes, such as a refresh, do not
                // scroll again until the next Loaded re-arms the flag.
                _scrollAfterLoad = false;
                // Queued at Loaded priority, so the scroll runs after the new content has been
                // laid out rather than against the placeholder's extent.
                Dispatcher.BeginInvoke(new Action(Scroller.ScrollToTop), DispatcherPriority.Loaded);
            }
        }
    }
}
