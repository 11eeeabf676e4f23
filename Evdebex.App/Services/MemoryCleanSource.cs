/*
 * Says whether a memory cleanup was started manually or automatically.
 */
using System.Windows;
using Evdebex.Hardware;

namespace Evdebex.App.Services;

public enum MemoryCleanSource { Manual, Automatic }
