/*
 * Names the performance page's tabs: quick, gaming, advanced and startup.
 */
using Evdebex.App.Views.Windows;
using Evdebex.Core.Backup;
using Evdebex.Core.I18n;
using Evdebex.Hardware;
using Evdebex.Optimization;
using Evdebex.Optimization.Gaming;
using Evdebex.Security;

namespace Evdebex.App.ViewModels;

public enum PerformanceTab { Quick, Gaming, Advanced, Startup }
