/*
 * The start-up version record: a version that differs from the one saved at the last run is
 * journalled once, as a completed record the journal accepts, and the new version is saved.
 */
using Evdebex.App.Services;
using Evdebex.Backup;
using Evdebex.Core.Settings;
using Evdebex.Updates;

namespace Evdebex.Tests.App;

public sealed class AppUpdaterTests
{
    [Fact]
    public void RecordVersionChange_journals_a_changed_version_once()
    {
        var dir = Directory.CreateTempSubdirectory("evdebex-updater-");
        var services = new ChangeServices(new OperationJournal(Path.Combine(dir.FullName, "history.db")), null, 0);
        var settings = new AppSettings { LastRunVersion = "1.2.0" };
        try
        {
            using var updater = new AppUpdater(services, () => settings, change => { change(settings); return null; },
                new UpdateService(null, null, new Version(1, 3, 0)));

            updater.RecordVersionChange();
            updater.RecordVersionChange();

            var record = Assert.Single(services.Journal!.GetRecent());
            Assert.Equal(OperationStatus.Completed, record.Status);
            Assert.Equal("Evdebex güncellendi: 1.2.0 → 1.3.0", record.Title);
            Assert.Equal(("1.2.0", "1.3.0"), (record.Changes[0].Before, record.Changes[0].After));
            Assert.Equal("1.3.0", settings.LastRunVersion);
        }
        finally
        {
            services.Shutdown();
            dir.Delete(recursive: true);
        }
    }
}
