/*
 * Opens the confirmation dialog modally for IDialogService callers and reduces the nullable
 * ShowDialog result to a plain bool. The dialog is parented to the active window, or else the main
 * window, when that window is visible.
 */
using System.Windows;

using Evdebex.App.Services;

namespace Evdebex.App.Views;

/// <summary>
/// Shows a <see cref="ConfirmDialog"/> modally. The dialog is owned by the currently active window
/// (other than the dialog itself), falling back to MainWindow when no window is active.
/// </summary>
public sealed class WindowDialogService : IDialogService
{
    /// <summary>
    /// Ensures the dialog is parented relative to whatever window is currently active. Falls back to
    /// centering on screen when no visible owner is available, which is the correct behavior during
    /// the very first dialog of a session before the main window has been shown.
    /// </summary>
    public bool Show(DialogRequest request)
    {
        var dialog = new ConfirmDialog(request);
        // The new dialog is excluded from the search for the active window, and MainWindow is used
        // when no other window is active.
        var owner = Application.Current.Windows.OfType<Window>()
            .FirstOrDefault(w => w.IsActive && w != dialog)
            ?? Application.Current.MainWindow;
        if (owner is not null && owner.IsVisible)
        {
            dialog.Owner = owner;
        }
        else
        {
            // Without a visible owner, the dialog centers on screen and gets its own taskbar entry
            // so it stays reachable.
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            dialog.ShowInTaskbar = true;
        }
        // A null result, from closing without setting DialogResult, counts as false.
        return dialog.ShowDialog() == true;
    }
}
