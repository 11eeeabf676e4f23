/*
 * Names the apps page's tabs: catalog, search, installed, updates and components.
 */
using Evdebex.Packages;

namespace Evdebex.App.ViewModels;

public enum AppsTab { Catalog, Search, Installed, Updates, Components }
