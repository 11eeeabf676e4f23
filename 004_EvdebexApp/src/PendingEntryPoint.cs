/*
 * Temporary: a WPF program gets its Main from App.xaml, which part 4 (issue 11) brings. Until then
 * the build needs an entry point; the project file leaves this one out as soon as App.xaml exists,
 * and part 4 deletes the file with its project lines.
 */
namespace Evdebex.App;

internal static class PendingEntryPoint
{
    private static void Main()
    {
    }
}
