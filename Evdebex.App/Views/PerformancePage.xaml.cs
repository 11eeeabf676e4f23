/*
 * Scrolls the Performance page back to the top whenever its view model's SelectedTab changes. The
 * constructor routes DataContextChanged to Attach. Attach moves the PropertyChanged subscription
 * to the new PerformanceViewModel, or to none when the context is another type. Unloaded
 * detaches it, and Loaded attaches the data context's model again.
 */
using System.ComponentModel;
using System.Windows.Controls;
using Evdebex.App.ViewModels;

namespace Evdebex.App.Views;

/// <summary>
/// Code-behind for the Performance page. Resets the scroll to the top whenever the selected
/// section changes — switching sections would otherwise carry the previous section's offset over.
/// Mirrors <see cref="NetworkPage"/>'s pattern: the view model is attached on DataContext change
/// and detached on unload (cached host).
/// </summary>
public partial class PerformancePage : UserControl
{
    /// <summary>Current view model, so the stale one can be detached when the data context changes.</summary>
    private PerformanceViewModel? _vm;

    public PerformancePage()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        // The data context is unchanged when the cached page comes back, so Loaded attaches it again.
        Loaded += (_, _) => Attach(DataContext as PerformanceViewModel);
        Unloaded += (_, _) => Attach(null);
    }

    /// <summary>
    /// A data context of any other type yields null, which only detaches the current model.
    /// </summary>
    private void OnDataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e) =>
        Attach(e.NewValue as PerformanceViewModel);

    private void Attach(PerformanceViewModel? vm)
    {
        // Removing the old handler before adding the new one keeps at most one subscription alive.
        if (_vm is not null) _vm.PropertyChanged -= OnViewModelPropertyChanged;
        _vm = vm;
        if (_vm is not null) _vm.PropertyChanged += OnViewModelPropertyChanged;
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Every other property change is ignored; unlike the Network page, nothing scrolls after
        // loading.
        if (e.PropertyName == nameof(PerformanceViewModel.SelectedTab)) Scroller.ScrollToTop();
    }
}
