/*
 * Defines four health severities, from good through info and warning to danger.
 */
using Evdebex.SystemOps;

namespace Evdebex.App.ViewModels;

public enum HealthLevel { Good, Info, Warning, Danger }
