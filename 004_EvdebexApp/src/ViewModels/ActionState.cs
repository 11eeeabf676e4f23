/*
 * Defines the states an action can report: unknown, not applied, partly applied, or applied.
 */
using Evdebex.App.Views.Pages;
using Evdebex.App.Views.Windows;
using Evdebex.Core.Backup;
using Evdebex.Core.Diagnostics;
using Evdebex.Core.I18n;
using Evdebex.Core.Security;
using Evdebex.Optimization;

namespace Evdebex.App.ViewModels;

public enum ActionState { Unknown, NotApplied, Partial, Applied }
