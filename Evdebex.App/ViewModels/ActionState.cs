/*
 * Defines the states an action can report: unknown, not applied, partly applied, or applied.
 */
using Evdebex.Core.Diagnostics;
using Evdebex.Optimization;

namespace Evdebex.App.ViewModels;

public enum ActionState { Unknown, NotApplied, Partial, Applied }
