/*
 * Keeps an encrypted SQLCipher database of activity rows, notes and settings, next to a JSON
 * header in which the database key is wrapped by a password. Create builds a new vault, and Unlock
 * or TryStartAutomaticRecording opens a connection and keeps the raw key in memory. Two states are
 * tracked separately. While a connection is open, writes through SaveRecording and
 * RecordingOptions are allowed. Reads and settings changes also need the unlocked flag, which Lock
 * clears without closing the connection. All shared state is guarded by the gate lock, and the
 * in-memory key is zeroed on Dispose.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using PebbleTape.Core;

namespace PebbleTape.Storage;

/// <summary>
/// Wraps the raw database key for automatic recording. Unprotect must be given the same entropy
/// that Protect used, and here that entropy is derived from the vault id.
/// </summary>
public interface IRecordingKeyProtector
{
    byte[] Protect(byte[] key, byte[] entropy);
    byte[] Unprotect(byte[] protectedKey, byte[] entropy);
}

public sealed class SqlCipherVault(string folder) : IDisposable
{
    public static string DefaultFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxvaVan", "PebbleTape", "data", "vault");
    public string Folder { get; } = Path.GetFullPath(folder);
    private string HeaderPath => Path.Combine(Folder, "vault.json");
    private string DatabasePath => Path.Combine(Folder, "pebbletape.db");
    private string RecordingKeyPath => Path.Combine(Folder, "recording-key.json");
    /// <summary>
    /// True whenever the recording key file exists, even if it belongs to another vault or cannot
    /// be unwrapped. TryStartAutomaticRecording makes those checks.
    /// </summary>
    public bool AutomaticRecordingEnabled => File.Exists(RecordingKeyPath);
    private readonly object gate = new();
    /// <summary>
    /// The connection can stay open while unlocked is false. That state lets background recording
    /// write without the timeline being readable.
    /// </summary>
    private SqliteConnection? connection;
    /// <summary>
    /// Raw 32-byte database key, owned by this instance. It is zeroed and cleared on Dispose.
    /// </summary>
    private byte[]? key;
    private string? vaultId;
    private bool unlocked;
    private bool disposed;

    /// <summary>
    /// Ties the protected key to this vault's id, so a recording key file copied from another vault
    /// fails to unprotect.
    /// </summary>
    private static byte[] RecordingEntropy(string id) => Encoding.UTF8.GetBytes("PebbleTape recording key v1:" + id);
    public void SetAutomaticRecording(bool enabled, IRecordingKeyProtector protector)
    {
        lock (gate)
        {
            RequireRead();
            // Disabling only deletes the key file. The open connection and the in-memory key are
            // left as they are.
            if (!enabled) { File.Delete(RecordingKeyPath); return; }
            var protectedKey = protector.Protect(key!, RecordingEntropy(vaultId!));
            string? temporary = null;
            try
            {
                temporary = Path.Combine(Folder, ".recording-key-" + Guid.NewGuid().ToString("N") + ".tmp");
                // The flush forces the envelope to disk before the rename, so the move at 45 never
                // publishes a partly written file.
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { JsonSerializer.Serialize(stream, new RecordingEnvelope(1, vaultId!, Convert.ToBase64String(protectedKey))); stream.Flush(true); }
                File.Move(temporary, RecordingKeyPath, true);
            }
            finally { CryptographicOperations.ZeroMemory(protectedKey); if (temporary != null && File.Exists(temporary)) File.Delete(temporary); }
        }
    }
    public bool TryStartAutomaticRecording(IRecordingKeyProtector protector)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // With a connection already open, this returns true only when the vault is locked. If
            // it is unlocked, it returns false and nothing changes.
            if (connection != null) return !unlocked;
            byte[]? candidate = null;
            SqliteConnection? candidateConnection = null;
            try
            {
                var header = PasswordEnvelope.Read(HeaderPath);
                var fileInfo = new FileInfo(RecordingKeyPath);
                // Files over 16 KiB are rejected before they are read.
                if (!fileInfo.Exists || fileInfo.Length > 16 * 1024) return false;
                var envelope = JsonSerializer.Deserialize<RecordingEnvelope>(File.ReadAllText(RecordingKeyPath));
                // The envelope must be version 1 and name the same vault as the password header.
                if (envelope is null || envelope.Version != 1 || envelope.VaultId != header.VaultId) return false;
                candidate = protector.Unprotect(Convert.FromBase64String(envelope.ProtectedKey), RecordingEntropy(header.VaultId));
                if (candidate.Length != 32) return false;
                // Opening with a wrong key fails inside Open, and the catch below turns that into
                // false.
                candidateConnection = Open(DatabasePath, candidate, false);
                using (var read = candidateConnection.CreateCommand())
                {
                    read.CommandText = "SELECT vault_id FROM metadata WHERE id=1";
                    if ((read.ExecuteScalar() as string) != header.VaultId) return false;
                    // Ownership moves into the fields, and the locals are nulled so the finally
                    // block neither disposes the connection nor zeroes the adopted key. unlocked
                    // stays false, so recording can proceed while reads still need a password.
                    connection = candidateConnection; candidateConnection = null; key = candidate; candidate = null; vaultId = header.VaultId; unlocked = false; return true;
                }
            }
            catch (Exception exception) when (exception is CryptographicException or IOException or JsonException or FormatException or SqliteException or UnauthorizedAccessException or ArgumentException or PlatformNotSupportedException) { return false; }
            finally { candidateConnection?.Dispose(); if (candidate != null) CryptographicOperations.ZeroMemory(candidate); }
        }
    }

    /// <summary>
    /// A plain file at the folder path also counts, so Create refuses to overwrite it.
    /// </summary>
    public bool Exists => Directory.Exists(Folder) || File.Exists(Folder);
    public bool IsUnlocked { get { lock (gate) return unlocked && !disposed; } }
    public bool CanRecord { get { lock (gate) return connection is not null && !disposed; } }

    public void Create(string password)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (Exists) throw new IOException("A vault already exists. It was not changed.");
            PasswordEnvelope.ValidatePassword(password);
            string parent = Path.GetDirectoryName(Folder)!;
            Directory.CreateDirectory(parent);
            // The vault is built in a sibling temp directory and moved into place in one step. A
            // failed create leaves nothing at Folder.
            string temp = Path.Combine(parent, ".vault-create-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temp);
            byte[] databaseKey = RandomNumberGenerator.GetBytes(32);
            string id = Guid.NewGuid().ToString("N");
            try
            {
                using (var db = Open(Path.Combine(temp, "pebbletape.db"), databaseKey, true))
                {
                    Execute(db, """
CREATE TABLE metadata (id INTEGER PRIMARY KEY CHECK(id=1), vault_id TEXT NOT NULL);
CREATE TABLE activity (id TEXT PRIMARY KEY, app TEXT NOT NULL, process TEXT NOT NULL, title TEXT NOT NULL, category TEXT NOT NULL, start TEXT NOT NULL, finish TEXT NOT NULL, kind INTEGER NOT NULL);
CREATE INDEX activity_start ON activity(start);
CREATE TABLE settings (name TEXT PRIMARY KEY, value TEXT NOT NULL);
PRAGMA user_version=1;
""");
                    using var command = db.CreateCommand();
                    command.CommandText = "INSERT INTO metadata VALUES(1,$id)";
                    command.Parameters.AddWithValue("$id", id);
                    command.ExecuteNonQuery();
                }
        // The header is written only after the schema and metadata row exist, so a header always
        // points to a complete database.
        PasswordEnvelope.Wrap(password, databaseKey, id).WriteNew(Path.Combine(temp, "vault.json"));
                Directory.Move(temp, Folder); connection = Open(DatabasePath, databaseKey, false); key = databaseKey; vaultId = id; unlocked = true;
            }
            catch { CryptographicOperations.ZeroMemory(databaseKey); if (Directory.Exists(temp)) Directory.Delete(temp, true); throw; }
        }
    }

    public void Unlock(string password)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            byte[]? candidate = null; SqliteConnection? candidateConnection = null;
            try
            {
                var header = PasswordEnvelope.Read(HeaderPath);
                candidate = header.Unwrap(password);
                // When a connection is already open, for example from automatic recording or after
                // Lock, the password is only checked. The unwrapped key must match the held key in
                // constant time, and the vault id must match too.
                if (connection is not null)
                {
                    if (key is null || !CryptographicOperations.FixedTimeEquals(key, candidate) || vaultId != header.VaultId) throw new CryptographicException();
                }
                else
                {
                    candidateConnection = Open(DatabasePath, candidate, false);
                    using var read = candidateConnection.CreateCommand(); read.CommandText = "SELECT vault_id FROM metadata WHERE id=1";
                    // This guards against a header and a database that come from different vaults.
                    if ((read.ExecuteScalar() as string) != header.VaultId) throw new CryptographicException();
                    connection = candidateConnection; candidateConnection = null; key = candidate; candidate = null; vaultId = header.VaultId;
                }
                unlocked = true;
            }
            catch (Exception exception) when (exception is CryptographicException or IOException or JsonException or FormatException or SqliteException or UnauthorizedAccessException or ArgumentException)
            {
                // Every expected failure becomes the same exception, so a wrong password cannot be
                // told apart from a damaged or missing file.
                throw new VaultAccessException();
            }
            finally { candidateConnection?.Dispose(); if (candidate != null) CryptographicOperations.ZeroMemory(candidate); }
        }
    }
    /// <summary>
    /// Only hides reads. The connection and key stay live for recording.
    /// </summary>
    public void Lock() { lock (gate) unlocked = false; }

    private SqliteConnection RequireRead()
    { if (!unlocked || connection is null || disposed) throw new InvalidOperationException("Unlock your timeline first."); return connection; }
    private static SqliteConnection Open(string path, byte[] key, bool create)
    {
        // Pooling is turned off so that disposing the connection really closes the keyed handle.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = create ? SqliteOpenMode.ReadWriteCreate : SqliteOpenMode.ReadWrite, Pooling = false }.ToString());
        try
        {
            // The key is passed as a raw hex blob, so SQLCipher uses it directly instead of
            // deriving one from a passphrase.
            connection.Open(); Execute(connection, "PRAGMA key = \"x'" + Convert.ToHexString(key) + "'\";");
            using (var check = connection.CreateCommand())
            {
                check.CommandText = "PRAGMA cipher_version";
                var cipher = check.ExecuteScalar() as string;
                // A plain SQLite build returns no cipher version. Opening is refused rather than
                // storing unencrypted data.
                if (string.IsNullOrWhiteSpace(cipher)) throw new InvalidOperationException("SQLCipher is required; plaintext storage is disabled.");
            }
            Execute(connection, "PRAGMA cipher_memory_security=ON; PRAGMA temp_store=MEMORY; PRAGMA journal_mode=DELETE; PRAGMA secure_delete=ON;");
            // Reading sqlite_master forces SQLCipher to decrypt the first page, so a wrong key
            // fails here instead of on a later query.
            using var probe = connection.CreateCommand(); probe.CommandText = "SELECT count(*) FROM sqlite_master"; probe.ExecuteScalar();
            return connection;
        }
        catch { connection.Dispose(); throw; }
    }
    private static void Execute(SqliteConnection db, string sql) { using var command = db.CreateCommand(); command.CommandText = sql; command.ExecuteNonQuery(); }

    public IReadOnlyList<Activity> LoadDay(DateTime date)
    {
        lock (gate)
        {
            var db = RequireRead();
            // Day bounds are local midnight to the next local midnight, and they are converted to
            // UTC text for the query.
            var start = new DateTimeOffset(DateTime.SpecifyKind(date.Date, DateTimeKind.Local));
            var finish = new DateTimeOffset(DateTime.SpecifyKind(date.Date.AddDays(1), DateTimeKind.Local));
            using var command = db.CreateCommand();
            // Returns rows that overlap the day. Zero-length rows, such as notes, are included
            // when their instant is on or after the day's start.
            command.CommandText = "SELECT id,app,process,title,category,start,finish,kind FROM activity WHERE start < $finish AND (finish > $start OR (start=finish AND start >= $start)) ORDER BY start,id";
            command.Parameters.AddWithValue("$start", Format(start)); command.Parameters.AddWithValue("$finish", Format(finish));
            using var reader = command.ExecuteReader(); var result = new List<Activity>();
            while (reader.Read())
            {
                var rowStart = DateTimeOffset.Parse(reader.GetString(5), CultureInfo.InvariantCulture).ToLocalTime();
                var rowEnd = DateTimeOffset.Parse(reader.GetString(6), CultureInfo.InvariantCulture).ToLocalTime();
                // Rows that cross midnight are clipped to the day. A row from 23:30 the previous
                // evening to 00:45 comes back as 00:00 to 00:45.
                result.Add(new Activity(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3), reader.GetString(4), rowStart < start ? start : rowStart, rowEnd > finish ? finish : rowEnd, (ActivityKind)reader.GetInt32(7)));
            }
            return result;
        }
    }
    /// <summary>
    /// Round-trip UTC strings have a fixed width, so the text comparisons in SQL follow
    /// chronological order.
    /// </summary>
    private static string Format(DateTimeOffset value) => value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
    public void SaveRecording(Activity row)
    {
        lock (gate)
        {
            if (connection is null || disposed) throw new InvalidOperationException("The recorder is not open.");
            // End may equal Start, which gives a zero-length row. Title, application and id have
            // length caps, and Kind must be a defined enum value.
            if (row.End < row.Start || row.Title.Length > 4096 || row.Application.Length > 1024 || row.Id.Length > 128 || !Enum.IsDefined(row.Kind)) throw new ArgumentException("Invalid activity.");
            using var command = connection.CreateCommand();
            // Saving an existing id again only moves its finish. All other columns keep their
            // first values, which lets a running activity be extended.
            command.CommandText = "INSERT INTO activity VALUES($id,$app,$process,$title,$category,$start,$end,$kind) ON CONFLICT(id) DO UPDATE SET finish=excluded.finish";
            command.Parameters.AddWithValue("$id",row.Id); command.Parameters.AddWithValue("$app",row.Application); command.Parameters.AddWithValue("$process",row.ProcessName); command.Parameters.AddWithValue("$title",row.Title);
            command.Parameters.AddWithValue("$category",row.Category); command.Parameters.AddWithValue("$start",Format(row.Start)); command.Parameters.AddWithValue("$end",Format(row.End)); command.Parameters.AddWithValue("$kind",(int)row.Kind);
            command.ExecuteNonQuery();
        }
    }
    /// <summary>
    /// Adds the unlocked requirement on top of SaveRecording. The gate is re-entrant, so the nested
    /// lock is allowed.
    /// </summary>
    public void AddNote(Activity row) { lock(gate) { RequireRead(); if (row.Kind != ActivityKind.Note) throw new ArgumentException("Expected a note."); SaveRecording(row); } }
    public string? ReadSetting(string name) { lock(gate) { using var c=RequireRead().CreateCommand(); c.CommandText="SELECT value FROM settings WHERE name=$name"; c.Parameters.AddWithValue("$name",name); return c.ExecuteScalar() as string; } }
    public (bool Titles, TrackingMode Mode) RecordingOptions()
    {
        lock(gate)
        {
            // Needs only an open connection, so the recorder can read its options while the
            // timeline is locked.
            if (connection is null || disposed) throw new InvalidOperationException("The recorder is not open.");
            using var command=connection.CreateCommand(); command.CommandText="SELECT name,value FROM settings WHERE name IN ('record-titles','record-mode')";
            using var reader=command.ExecuteReader(); var titles=false; var mode=TrackingMode.Active;
            while(reader.Read()) if(reader.GetString(0)=="record-titles") titles=reader.GetString(1)=="true"; else if(Enum.TryParse<TrackingMode>(reader.GetString(1),out var value)&&Enum.IsDefined(value)) mode=value;
            return (titles,mode);
        }
    }
    public void WriteSetting(string name,string value) { lock(gate) { using var c=RequireRead().CreateCommand(); c.CommandText="INSERT INTO settings VALUES($name,$value) ON CONFLICT(name) DO UPDATE SET value=excluded.value"; c.Parameters.AddWithValue("$name",name);c.Parameters.AddWithValue("$value",value);c.ExecuteNonQuery(); } }
    public void ChangePassword(string currentPassword, string newPassword)
    {
        lock (gate)
        {
            RequireRead();
            var header=PasswordEnvelope.Read(HeaderPath);
            var candidate=header.Unwrap(currentPassword);
            try
            {
                // The current password must unwrap to the key already in memory.
                if(!CryptographicOperations.FixedTimeEquals(candidate,key!)) throw new VaultAccessException();
                var temporary=Path.Combine(Folder,".password-"+Guid.NewGuid().ToString("N")+".tmp");
                // Only the wrapping changes. The database key stays the same, so the database
                // itself is not re-encrypted, and the new header replaces the old one by rename.
                PasswordEnvelope.Wrap(newPassword,key!,vaultId!).WriteNew(temporary); File.Move(temporary,HeaderPath,true);
            }
            finally { CryptographicOperations.ZeroMemory(candidate); }
        }
    }
    public void Dispose()
    {
        // Safe to call repeatedly. After the first call, every state-changing method throws
        // ObjectDisposedException or InvalidOperationException.
        lock (gate) { if (disposed) return; unlocked=false; connection?.Dispose(); connection=null; if (key!=null) CryptographicOperations.ZeroMemory(key); key=null;vaultId=null; disposed=true; }
    }

    /// <summary>
    /// On-disk format of the recording key file: a version, the vault id it belongs to, and the
    /// base64 protected key.
    /// </summary>
    private sealed record RecordingEnvelope(int Version, string VaultId, string ProtectedKey);
}
