/*
 * Names the apps page's tabs: catalog, search, installed, updates and components.
 */
using Evdebex.Core.I18n;
using Evdebex.Packages;
using Evdebex.Packages.Catalog;

namespace Evdebex.App.ViewModels;

public enum AppsTab { Catalog, Search, Installed, Updates, Components }
