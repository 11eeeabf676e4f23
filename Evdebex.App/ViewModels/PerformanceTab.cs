/*
 * Names the performance page's tabs: quick, gaming, advanced and startup.
 */
using Evdebex.Hardware;
using Evdebex.Optimization;
using Evdebex.Security;

namespace Evdebex.App.ViewModels;

public enum PerformanceTab { Quick, Gaming, Advanced, Startup }
