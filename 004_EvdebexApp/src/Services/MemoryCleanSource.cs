/*
 * Says whether a memory cleanup was started manually or automatically.
 */
using System.Windows;
using Evdebex.Core.I18n;
using Evdebex.Hardware;

namespace Evdebex.App.Services;

public enum MemoryCleanSource { Manual, Automatic }
