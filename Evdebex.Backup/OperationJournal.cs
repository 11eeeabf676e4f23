/*
 * Records each settings operation and its per-item before/after values in a local SQLite database,
 * then reads them back for history and revert. Begin writes the operation row as Pending, together
 * with all its change rows, in one transaction. After the changes are applied, Complete writes the
 * outcome onto that same row. RecoverInterrupted relabels Pending rows left over from a previous
 * run as Interrupted. The Get methods rebuild records with their changes, and DeleteFinished
 * prunes concluded rows. All calls share one connection and are serialized by a single lock.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using Evdebex.Core.Changes;

namespace Evdebex.Backup;

/// <summary>
/// Değişiklik kaydı. İşlem + kalemleri yazma aşamasından
/// önce kaydedilir; durum uygulama sonrası güncellenir. WAL + her bağlantı açılışında
/// FULL senkronizasyon: güçlü kapanışlarda son onaylanan işlem kaybolmaz.
/// </summary>
public sealed class OperationJournal : IDisposable
{
    /// <summary>
    /// The only connection, opened in the constructor and kept open until Dispose; every command
    /// runs on it while _gate is held.
    /// </summary>
    private readonly SqliteConnection _db;
    /// <summary>
    /// Guards every command and reader on _db, so calls from several threads never overlap on the
    /// shared connection.
    /// </summary>
    private readonly Lock _gate = new();

    public OperationJournal(string databasePath)
    {
        DatabasePath = databasePath;
        var dir = Path.GetDirectoryName(databasePath);
        // A bare file name gives an empty directory, so creation is skipped and the file is opened
        // relative to the working directory.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        // With pooling off, Dispose really closes the database file instead of returning the
        // connection to a pool.
        _db = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false
        }.ToString());
        _db.Open();
        // foreign_keys must be on for the ON DELETE CASCADE that DeleteFinished relies on to
        // remove change rows. synchronous is a per-connection setting, so it is issued on every
        // open.
        Exec("PRAGMA journal_mode=WAL; PRAGMA synchronous=FULL; PRAGMA foreign_keys=ON;");
        // Idempotent schema: on an existing file the CREATE ... IF NOT EXISTS statements do
        // nothing, and stored rows are kept.
        Exec("""
            CREATE TABLE IF NOT EXISTS operations (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                action_id TEXT NOT NULL,
                title TEXT NOT NULL,
                started_utc TEXT NOT NULL,
                finished_utc TEXT,
                status TEXT NOT NULL,
                error TEXT,
                rp_outcome TEXT,
                rp_sequence INTEGER,
                rp_message TEXT,
                reverted_utc TEXT,
                revert_error TEXT
            );
            CREATE TABLE IF NOT EXISTS changes (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                operation_id INTEGER NOT NULL REFERENCES operations(id) ON DELETE CASCADE,
                seq INTEGER NOT NULL,
                kind TEXT NOT NULL,
                path TEXT NOT NULL,
                privilege TEXT NOT NULL,
                before_state TEXT NOT NULL,
                after_state TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS ix_changes_op ON changes(operation_id);
            """);
    }

    public string DatabasePath { get; }

    /// <summary>Yazma öncesi: onay verilmiş B değerleriyle satır açar.</summary>
    public OperationRecord Begin(string actionId, string title,
        IReadOnlyList<(ChangeTarget Target, string Before, string After)> changes)
    {
        ArgumentNullException.ThrowIfNull(changes);
        var op = new OperationRecord
        {
            ActionId = actionId,
            Title = title,
            StartedUtc = DateTime.UtcNow,
            Status = OperationStatus.Pending
        };
        lock (_gate)
        {
            // One transaction for the operation row and all its change rows, so a crash or
            // exception before Commit leaves neither; disposing an uncommitted transaction rolls
            // it back.
            using var tx = _db.BeginTransaction();
            using (var ins = Cmd(
                "INSERT INTO operations(action_id,title,started_utc,status) VALUES($a,$t,$s,$st); SELECT last_insert_rowid();", tx))
            {
                ins.Parameters.AddWithValue("$a", actionId);
                ins.Parameters.AddWithValue("$t", title);
                ins.Parameters.AddWithValue("$s", Iso(op.StartedUtc));
                ins.Parameters.AddWithValue("$st", op.Status.ToString());
                // last_insert_rowid() comes back as a boxed Int64, hence the direct cast; this id
                // links the change rows below.
                op.Id = (long)ins.ExecuteScalar()!;
            }
            // Sequence numbers are zero-based in input order: three changes get 0, 1 and 2, and
            // Query sorts by them when reloading.
            var seq = 0;
            foreach (var (target, before, after) in changes)
            {
                var rec = new ChangeRecord { Sequence = seq++, Target = target, Before = before, After = after };
                using var cmd = Cmd(
                    "INSERT INTO changes(operation_id,seq,kind,path,privilege,before_state,after_state) VALUES($o,$q,$k,$p,$pr,$b,$af); SELECT last_insert_rowid();", tx);
                cmd.Parameters.AddWithValue("$o", op.Id);
                cmd.Parameters.AddWithValue("$q", rec.Sequence);
                cmd.Parameters.AddWithValue("$k", target.Kind);
                cmd.Parameters.AddWithValue("$p", target.Path);
                cmd.Parameters.AddWithValue("$pr", target.Privilege.ToString());
                cmd.Parameters.AddWithValue("$b", before);
                cmd.Parameters.AddWithValue("$af", after);
                rec.Id = (long)cmd.ExecuteScalar()!;
                op.Changes.Add(rec);
            }
            // Only after this commit are the Pending row and its changes durable, so callers
            // should apply the changes only after Begin returns.
            tx.Commit();
        }
        return op;
    }

    public void Complete(OperationRecord op)
    {
        ArgumentNullException.ThrowIfNull(op);
        lock (_gate)
        {
            // Overwrites every mutable column from the in-memory record, so a null property clears
            // its column. started_utc and the change rows are left untouched.
            using var cmd = Cmd("""
                UPDATE operations SET finished_utc=$f, status=$st, error=$e, rp_outcome=$ro, rp_sequence=$rs, rp_message=$rm,
                    reverted_utc=$ru, revert_error=$re WHERE id=$id
                """);
            cmd.Parameters.AddWithValue("$f", op.FinishedUtc is { } f ? Iso(f) : DBNull.Value);
            cmd.Parameters.AddWithValue("$st", op.Status.ToString());
            cmd.Parameters.AddWithValue("$e", op.Error ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$ro", op.RestorePoint?.ToString() ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$rs", op.RestorePointSequence ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$rm", op.RestorePointMessage ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$ru", op.RevertedUtc is { } r ? Iso(r) : DBNull.Value);
            cmd.Parameters.AddWithValue("$re", op.RevertError ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("$id", op.Id);
            // Zero affected rows means the id is gone, for example removed by DeleteFinished, or
            // was never written.
            if (cmd.ExecuteNonQuery() != 1) throw new InvalidOperationException($"İşlem kaydı bulunamadı: {op.Id}");
        }
    }

    /// <summary>
    /// Önizlemesiz ya da uygulanmaz tıklanan işlemler için tek atışlık kayıt: İptal/
    /// Bağlantı-dönüşü de bir oturum işlemidir ve geçmişte rozet üretmelidir. Yalnızca
    /// SONUÇLANMIŞ durumları kaydeder.
    /// </summary>
    public OperationRecord RecordCompleted(string actionId, string title,
        IReadOnlyList<(ChangeTarget Target, string Before, string After)> rows,
        OperationStatus status, string? error, DateTime startedUtc, RestorePointResult? restorePoint = null)
    {
        // Only Failed, Completed and CompletedWithErrors are accepted; any other status throws
        // before anything is written.
        if (status is not (OperationStatus.Failed or OperationStatus.Completed or OperationStatus.CompletedWithErrors))
            throw new ArgumentOutOfRangeException(nameof(status), status, "Yalnızca sonuçlanmış durum kaydedilebilir.");
        // Begin writes the row as Pending with the current time. Until Complete runs, a crash here
        // would leave a row that RecoverInterrupted later marks Interrupted.
        var op = Begin(actionId, title, rows);
        op.StartedUtc = startedUtc;               // düzeltme, FinishedUtc=UtcNow'dan ÖNCE (bkz. Complete)
        op.FinishedUtc = DateTime.UtcNow;
        op.Status = status;
        op.Error = error;
        op.RestorePoint = restorePoint?.Outcome;
        op.RestorePointSequence = restorePoint?.SequenceNumber;
        op.RestorePointMessage = restorePoint?.Message;
        // Complete never writes started_utc, so the caller's start time has to be stored by this
        // separate update.
        lock (_gate)
        {
            using var d = Cmd("UPDATE operations SET started_utc=$s WHERE id=$id");
            d.Parameters.AddWithValue("$s", Iso(startedUtc));
            d.Parameters.AddWithValue("$id", op.Id);
            d.ExecuteNonQuery();
        }
        Complete(op);
        return op;
    }

    /// <summary>Açılışta: Pending kalan işlem yarım kapanmıştır → Interrupted.</summary>
    public int RecoverInterrupted()
    {
        lock (_gate)
        {
            // COALESCE keeps any error text already stored and adds the default message only where
            // error is null.
            using var cmd = Cmd("UPDATE operations SET status=$i, error=COALESCE(error,$m) WHERE status=$p");
            cmd.Parameters.AddWithValue("$i", OperationStatus.Interrupted.ToString());
            cmd.Parameters.AddWithValue("$p", OperationStatus.Pending.ToString());
            cmd.Parameters.AddWithValue("$m", "OxPerf işlem sırasında kapandı; değişiklikler kısmen uygulanmış olabilir.");
            // Returns how many operations were relabelled; the result is zero when nothing was
            // left Pending.
            return cmd.ExecuteNonQuery();
        }
    }

    public OperationRecord? Get(long id) =>
        Query("WHERE id=$id", ("$id", id)).FirstOrDefault();

    public IReadOnlyList<OperationRecord> GetRecent(int limit = 500) =>
        Query("ORDER BY id DESC LIMIT $l", ("$l", limit));

    /// <summary>
    /// This status list is the same set that OperationRecord.CanRevert accepts, so every row
    /// returned here reports CanRevert as true.
    /// </summary>
    public IReadOnlyList<OperationRecord> GetRevertible() =>
        Query("WHERE status IN ('Applied','Interrupted','RevertFailed','FailedNeedsAttention') ORDER BY id DESC");

    public int DeleteFinished(DateTime? olderThanUtc = null)
    {
        lock (_gate)
        {
            // Only concluded statuses are removed; revertible or Pending rows always survive. For
            // UTC values the round-trip format has a fixed width, so comparing the strings follows
            // time order.
            using var cmd = Cmd(
                "DELETE FROM operations WHERE status IN ('Failed','Reverted','Completed','CompletedWithErrors') AND ($o IS NULL OR started_utc < $o)");
            // A null cutoff binds SQL NULL, and the $o IS NULL branch then matches every concluded
            // row regardless of age.
            cmd.Parameters.AddWithValue("$o", olderThanUtc is { } t ? Iso(t) : DBNull.Value);
            return cmd.ExecuteNonQuery();
        }
    }

    public void Dispose() => _db.Dispose();

    /// <summary>
    /// Holds the lock across both queries, so the operations and their changes are read without
    /// another call on this journal slipping in between.
    /// </summary>
    private List<OperationRecord> Query(string clause, params (string Name, object Value)[] args)
    {
        lock (_gate)
        {
            var result = new List<OperationRecord>();
            using (var cmd = Cmd("SELECT id,action_id,title,started_utc,finished_utc,status,error,rp_outcome,rp_sequence,rp_message,reverted_utc,revert_error FROM operations " + clause))
            {
                foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    result.Add(new OperationRecord
                    {
                        Id = r.GetInt64(0),
                        ActionId = r.GetString(1),
                        Title = r.GetString(2),
                        StartedUtc = ParseIso(r.GetString(3)),
                        FinishedUtc = r.IsDBNull(4) ? null : ParseIso(r.GetString(4)),
                        Status = Enum.Parse<OperationStatus>(r.GetString(5)),
                        Error = r.IsDBNull(6) ? null : r.GetString(6),
                        RestorePoint = r.IsDBNull(7) ? null : Enum.Parse<RestorePointOutcome>(r.GetString(7)),
                        RestorePointSequence = r.IsDBNull(8) ? null : r.GetInt64(8),
                        RestorePointMessage = r.IsDBNull(9) ? null : r.GetString(9),
                        RevertedUtc = r.IsDBNull(10) ? null : ParseIso(r.GetString(10)),
                        RevertError = r.IsDBNull(11) ? null : r.GetString(11),
                    });
                }
            }
            // Returning early avoids building an empty IN () list, which is invalid SQL.
            if (result.Count == 0) return result;
            var byId = result.ToDictionary(o => o.Id);
            // Only long ids taken from the database are concatenated into the statement. The ORDER
            // BY makes each Changes list come back in Sequence order.
            using var ch = Cmd("SELECT id,operation_id,seq,kind,path,privilege,before_state,after_state FROM changes WHERE operation_id IN ("
                + string.Join(',', byId.Keys) + ") ORDER BY operation_id, seq");
            using var cr = ch.ExecuteReader();
            while (cr.Read())
            {
                // Every operation_id here is in byId because the IN list was built from its keys.
                byId[cr.GetInt64(1)].Changes.Add(new ChangeRecord
                {
                    Id = cr.GetInt64(0),
                    Sequence = cr.GetInt32(2),
                    Target = new ChangeTarget(cr.GetString(3), cr.GetString(4), Enum.Parse<PrivilegeLevel>(cr.GetString(5))),
                    Before = cr.GetString(6),
                    After = cr.GetString(7),
                });
            }
            return result;
        }
    }

    /// <summary>
    /// A command has to carry the connection's active transaction, or Microsoft.Data.Sqlite rejects
    /// it, which is why Begin passes tx for its inserts.
    /// </summary>
    private SqliteCommand Cmd(string sql, SqliteTransaction? tx = null)
    {
        var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        cmd.Transaction = tx;
        return cmd;
    }

    private void Exec(string sql)
    {
        using var cmd = Cmd(sql);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// The "O" format keeps the Kind marker, such as a trailing Z for UTC, so ParseIso with
    /// RoundtripKind restores a UTC DateTime.
    /// </summary>
    private static string Iso(DateTime utc) => utc.ToString("O", CultureInfo.InvariantCulture);
    private static DateTime ParseIso(string s) => DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
}
