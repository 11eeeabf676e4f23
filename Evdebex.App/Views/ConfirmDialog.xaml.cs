/*
 * Builds a modal confirmation window from a DialogRequest. The constructor copies the title, body,
 * button labels, an optional detail list and an optional note into named XAML elements. It then
 * picks an icon glyph and a theme brush key from the request kind, and applies window effects once
 * the window is initialized. The two click handlers set DialogResult, which closes the window and
 * gives ShowDialog its true or false result.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Evdebex.App.Services;

namespace Evdebex.App.Views;

/// <summary>Custom in-style dialog bound to a <see cref="DialogRequest"/>. Uses DialogResult so the
/// caller gets a clean true/false.</summary>
public partial class ConfirmDialog : Window
{
    public ConfirmDialog(DialogRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        InitializeComponent();
        Title = request.Title;
        TitleText.Text = request.Title;
        BodyText.Text = request.Body;
        PrimaryButton.Content = request.PrimaryText;
        AutomationProperties.SetName(PrimaryButton, request.PrimaryText);

        if (request.CancelText is null)
        {
            CancelButton.Visibility = Visibility.Collapsed;
            // With the cancel button collapsed, the primary button is the only visible one, so it
            // also takes the Escape key.
            PrimaryButton.IsCancel = true;
        }
        else
        {
            CancelButton.Content = request.CancelText;
            AutomationProperties.SetName(CancelButton, request.CancelText);
        }

        // The property pattern makes a null or empty Details list leave the list hidden.
        if (request.Details is { Count: > 0 })
        {
            DetailsList.ItemsSource = request.Details;
            DetailsList.Visibility = Visibility.Visible;
        }
        if (request.Note is not null)
        {
            NoteText.Text = request.Note;
            NoteBox.Visibility = Visibility.Visible;
        }
        (IconText.Text, string fgKey) = request.Kind switch
        {
            DialogKind.Warning => ("\uE7BA", "WarningBrush"),
            DialogKind.Danger => ("\uE7BA", "DangerBrush"),
            _ => ("\uE946", "AccentBrush"),
        };
        // A resource reference rather than a fixed brush, so the icon color follows the named
        // theme resource if it is replaced while the dialog is open.
        IconText.SetResourceReference(Control.ForegroundProperty, fgKey);

        // Runs at SourceInitialized, the first point at which the window has a native handle.
        SourceInitialized += (_, _) => Shell.WindowEffects.Apply(this, ThemeService.IsDark);
    }

    private void Primary_Click(object sender, RoutedEventArgs e) => DialogResult = true;

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
