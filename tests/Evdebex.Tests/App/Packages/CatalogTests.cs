/*
 * Tests for the apps page's fixed catalogue and its presets.
 */
using Evdebex.Packages;

namespace Evdebex.Tests.App.Packages;

public sealed class CatalogTests
{
    [Fact]
    public void Catalogue_ids_are_unique_presets_name_them_and_every_category_has_an_app()
    {
        var ids = PackageCatalog.Apps.Select(a => a.Id).ToList();
        // Ids must be unique ignoring case.
        Assert.Equal(ids.Count, ids.Distinct(StringComparer.OrdinalIgnoreCase).Count());
        // Every id a preset names must be a catalogue id, matched exactly.
        Assert.All(PackageCatalog.Presets.SelectMany(p => p.Ids), id => Assert.Contains(id, ids));
        // Each AppCategory value needs at least one app.
        Assert.All(Enum.GetValues<AppCategory>(), c => Assert.Contains(PackageCatalog.Apps, a => a.Category == c));
    }
}
