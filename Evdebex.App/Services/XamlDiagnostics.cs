/*
 * Routes WPF's binding and resource-dictionary trace output into the application log. Enable
 * refreshes the trace sources, attaches one listener per source at warning level and logs that
 * diagnostic mode is on. It then runs the self-test. The listeners must be attached first, or the
 * self-test's error would go unseen.
 */
using System.Diagnostics;
using Evdebex.Core.Diagnostics;

namespace Evdebex.App.Services;

/// <summary>
/// Diagnostic mode: WPF binding and resource dictionary errors are echoed to the log.
/// A self-test deliberately produces one known binding error, to verify that the listeners
/// are attached and that the log destination is writable.
/// </summary>
internal static class XamlDiagnostics
{
    public static void Enable()
    {
        PresentationTraceSources.Refresh();
        Attach(PresentationTraceSources.DataBindingSource, "Bağlama");
        Attach(PresentationTraceSources.ResourceDictionarySource, "Kaynak");
        AppLog.Info("Tanılama modu: XAML bağlama ve kaynak hataları günlüğe yazılıyor.");
        SelfTest();
    }

    private static void SelfTest()
    {
        // Binding a missing property on a throwaway element produces one known binding error.
        var probe = new System.Windows.Controls.TextBlock();
        // A plain object has no property by that name, so the path cannot resolve and WPF reports
        // a binding error through DataBindingSource.
        probe.DataContext = new object();
        probe.SetBinding(
            System.Windows.Controls.TextBlock.TextProperty,
            "DiagnosticsSelfTestMissingProperty");
    }

    private static void Attach(TraceSource source, string kind)
    {
        // Warning level passes warnings, errors and critical events and drops informational
        // traces.
        source.Switch.Level = SourceLevels.Warning;
        source.Listeners.Add(new LogListener(kind));
    }

    private sealed class LogListener(string kind) : TraceListener
    {
        /// <summary>
        /// Left empty on purpose: a TraceSource event writes its header through Write and the
        /// message through WriteLine, so only the message reaches the log.
        /// </summary>
        public override void Write(string? message)
        {
        }

        public override void WriteLine(string? message)
        {
            if (!string.IsNullOrWhiteSpace(message))
            {
                AppLog.Warn("XAML " + kind + ": " + message);
            }
        }
    }
}
