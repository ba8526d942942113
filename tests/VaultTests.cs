/*
 * xUnit tests that drive SqlCipherVault end to end in a temporary folder. They cover creation and
 * the unlock/lock lifecycle, input rules, how recordings with one id merge and how rows are
 * clipped to days, and settings. They also cover password change and automatic recording, which
 * writes while locked through a protector and a key file. Row builds activities, Created returns a
 * new vault that Create has already unlocked, and Dispose deletes the folder afterwards.
 */
using System.Security.Cryptography;
using System.Text;
using PebbleTape.Core;
using PebbleTape.Storage;
using Xunit;

public sealed class VaultTests : IDisposable
{
    const string Password = "correct horse battery";
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets its own unique root,
    /// which Dispose then removes.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "vault-tests-" + Guid.NewGuid().ToString("N"));
    string Folder => Path.Combine(root, "vault");
    /// <summary>
    /// Each access makes a new protector, but all of them share one secret file under root. A blob
    /// protected through one therefore unprotects through another.
    /// </summary>
    LocalRecordingKeyProtector Protector => new(Path.Combine(root, "secret"));
    /// <summary>
    /// Built from a local DateTime, so Noon carries the local offset, and Noon.Date names the local
    /// day that LoadDay is asked for.
    /// </summary>
    static readonly DateTimeOffset Noon = new(new DateTime(2026, 3, 10, 12, 0, 0, DateTimeKind.Local));

    static Activity Row(string id, DateTimeOffset start, DateTimeOffset end, ActivityKind kind = ActivityKind.Recording, string title = "Inbox") => new(id, "Mail", "mail", title, "Work", start, end, kind);
    SqlCipherVault Created() { var vault = new SqlCipherVault(Folder); vault.Create(Password); return vault; }
    public void Dispose() { if (Directory.Exists(root)) Directory.Delete(root, true); }

    [Fact]
    public void CreateWritesAnEncryptedVaultAndUnlocksIt()
    {
        using var vault = new SqlCipherVault(Folder);
        Assert.False(vault.Exists);
        vault.Create(Password);
        Assert.True(vault.Exists); Assert.True(vault.IsUnlocked);
        Assert.True(File.Exists(Path.Combine(Folder, "vault.json")));
        // A plain SQLite file begins with this 15-character text, so a mismatch shows the database
        // is not stored in readable form.
        var head = File.ReadAllBytes(Path.Combine(Folder, "pebbletape.db"))[..15];
        Assert.NotEqual("SQLite format 3", Encoding.ASCII.GetString(head));
    }

    [Fact]
    public void CreateRefusesShortPasswordAndExistingFolder()
    {
        // The short password is refused before anything is written, so the vault still does not
        // exist afterwards.
        using (var vault = new SqlCipherVault(Folder)) { Assert.Throws<ArgumentException>(() => vault.Create("short")); Assert.False(vault.Exists); }
        Directory.CreateDirectory(Folder); File.WriteAllText(Path.Combine(Folder, "keep.txt"), "x");
        // A folder that already has content is refused with IOException, and the two asserts below
        // check that nothing was added or removed, either there or under root.
        using (var vault = new SqlCipherVault(Folder)) Assert.Throws<IOException>(() => vault.Create(Password));
        Assert.Equal(["keep.txt"], Directory.GetFiles(Folder).Select(Path.GetFileName));
        Assert.Single(Directory.GetFileSystemEntries(root));
    }

    [Fact]
    public void UnlockLockAndDispose()
    {
        var row = Row("a", Noon, Noon.AddMinutes(5));
        using (var vault = Created()) vault.SaveRecording(row);
        var again = new SqlCipherVault(Folder);
        // A fresh instance on an existing vault can neither read nor record until it is unlocked
        // or started.
        Assert.False(again.IsUnlocked); Assert.False(again.CanRecord);
        again.Unlock(Password);
        Assert.Equal([row], again.LoadDay(Noon.Date));
        again.Lock();
        // Lock drops reading but keeps recording, as SaveRecordingRules also shows by saving while
        // locked.
        Assert.False(again.IsUnlocked); Assert.True(again.CanRecord);
        Assert.Equal("Unlock your timeline first.", Assert.Throws<InvalidOperationException>(() => again.LoadDay(Noon.Date)).Message);
        again.Unlock(Password);
        Assert.Single(again.LoadDay(Noon.Date));
        again.Dispose();
        // Dispose also ends recording, and any later call throws ObjectDisposedException.
        Assert.False(again.CanRecord);
        Assert.Throws<ObjectDisposedException>(() => again.Unlock(Password));
    }

    [Fact]
    public void UnlockRefusesWrongPasswordAndDamagedOrMissingHeader()
    {
        Created().Dispose();
        var header = Path.Combine(Folder, "vault.json");
        // A wrong password leaves the instance unable to record as well.
        using (var vault = new SqlCipherVault(Folder)) { Assert.Throws<VaultAccessException>(() => vault.Unlock("wrong password here")); Assert.False(vault.CanRecord); }
        // Keeps only the first 40 characters, so a damaged header and a missing one fail with the
        // same exception as a wrong password.
        File.WriteAllText(header, File.ReadAllText(header)[..40]);
        using (var vault = new SqlCipherVault(Folder)) Assert.Throws<VaultAccessException>(() => vault.Unlock(Password));
        File.Delete(header);
        using (var vault = new SqlCipherVault(Folder)) Assert.Throws<VaultAccessException>(() => vault.Unlock(Password));
    }

    [Fact]
    public void SaveRecordingStoresAndExtendsOnlyTheFinish()
    {
        using var vault = Created();
        vault.SaveRecording(Row("a", Noon, Noon.AddMinutes(1)));
        // Same id again: the earlier start and the new title are ignored and only the end moves,
        // so the stored row runs from Noon to Noon plus 9 minutes with title Inbox.
        vault.SaveRecording(Row("a", Noon.AddMinutes(-30), Noon.AddMinutes(9), title: "Other"));
        Assert.Equal([Row("a", Noon, Noon.AddMinutes(9))], vault.LoadDay(Noon.Date));
    }

    [Fact]
    public void SaveRecordingRules()
    {
        using (var vault = Created())
        {
            // An end one second before the start is refused.
            Assert.Throws<ArgumentException>(() => vault.SaveRecording(Row("a", Noon, Noon.AddSeconds(-1))));
            // A 4097-character title is refused.
            Assert.Throws<ArgumentException>(() => vault.SaveRecording(Row("a", Noon, Noon, title: new string('t', 4097))));
            vault.Lock();
            vault.SaveRecording(Row("b", Noon, Noon.AddMinutes(1)));
            vault.Unlock(Password);
            Assert.Equal(["b"], vault.LoadDay(Noon.Date).Select(a => a.Id));
        }
        // An instance that was never unlocked or started cannot save and throws
        // InvalidOperationException.
        using (var closed = new SqlCipherVault(Folder)) Assert.Throws<InvalidOperationException>(() => closed.SaveRecording(Row("c", Noon, Noon)));
    }

    [Fact]
    public void AddNoteShowsInItsDayAndNeedsUnlockAndNoteKind()
    {
        using var vault = Created();
        var note = Row("n", Noon, Noon, ActivityKind.Note, "Call back");
        // AddNote accepts only ActivityKind.Note.
        Assert.Throws<ArgumentException>(() => vault.AddNote(Row("r", Noon, Noon)));
        vault.AddNote(note);
        Assert.Equal([note], vault.LoadDay(Noon.Date));
        vault.Lock();
        // Unlike SaveRecording, AddNote is refused while locked.
        Assert.Throws<InvalidOperationException>(() => vault.AddNote(Row("m", Noon, Noon, ActivityKind.Note)));
    }

    [Fact]
    public void LoadDayOrdersClipsAndPlacesMidnightNotes()
    {
        using var vault = Created();
        // Midnight is the start of the local day after Noon.
        var midnight = new DateTimeOffset(Noon.Date.AddDays(1));
        // This row crosses midnight. On the first day its end is clipped to midnight, and on the
        // next day its start becomes midnight while its end stays at 01:00.
        vault.SaveRecording(Row("late", midnight.AddHours(-1), midnight.AddHours(1)));
        vault.SaveRecording(Row("early", Noon, Noon.AddHours(1)));
        // A note at exactly midnight belongs to the next day, not the first.
        vault.AddNote(Row("note", midnight, midnight, ActivityKind.Note));
        vault.SaveRecording(Row("yesterday", Noon.AddDays(-1), Noon.AddDays(-1).AddHours(1)));
        var day = vault.LoadDay(Noon.Date);
        // Rows come back ordered by start rather than by insertion, and the previous day's row is
        // left out.
        Assert.Equal(["early", "late"], day.Select(a => a.Id));
        Assert.Equal(midnight, day[1].End);
        var next = vault.LoadDay(Noon.Date.AddDays(1));
        Assert.Equal(["late", "note"], next.Select(a => a.Id));
        Assert.Equal(midnight, next[0].Start); Assert.Equal(midnight.AddHours(1), next[0].End);
    }

    [Fact]
    public void SettingsRoundTripAndRecordingOptionsReadWhileLocked()
    {
        using var vault = Created();
        Assert.Null(vault.ReadSetting("record-titles"));
        // Unset settings read as null, and the options default to (false, Active).
        Assert.Equal((false, TrackingMode.Active), vault.RecordingOptions());
        // The last write wins. The test expects the unrecognised mode value to still read back as
        // Active.
        vault.WriteSetting("record-titles", "false"); vault.WriteSetting("record-titles", "true"); vault.WriteSetting("record-mode", "Sleeping");
        Assert.Equal("true", vault.ReadSetting("record-titles"));
        vault.Lock();
        // RecordingOptions can be read while locked.
        Assert.Equal((true, TrackingMode.Active), vault.RecordingOptions());
    }

    [Fact]
    public void ChangePasswordRewrapsTheSameKey()
    {
        using (var vault = Created())
        {
            vault.SaveRecording(Row("a", Noon, Noon.AddMinutes(1)));
            vault.SetAutomaticRecording(true, Protector);
            // ThrowsAny also accepts subclasses, so any CryptographicException-derived type from
            // the wrong old password passes.
            Assert.ThrowsAny<CryptographicException>(() => vault.ChangePassword("wrong password here", "another long password"));
            Assert.Throws<ArgumentException>(() => vault.ChangePassword(Password, "short"));
            vault.ChangePassword(Password, "another long password");
        }
        // Once changed, the old password no longer unlocks.
        using (var old = new SqlCipherVault(Folder)) Assert.Throws<VaultAccessException>(() => old.Unlock(Password));
        using (var vault = new SqlCipherVault(Folder))
        {
            // Automatic start still works without enabling it again, and the row saved before the
            // change is still readable under the new password.
            Assert.True(vault.TryStartAutomaticRecording(Protector));
            vault.Unlock("another long password");
            Assert.Single(vault.LoadDay(Noon.Date));
        }
    }

    [Fact]
    public void AutomaticRecordingStartsWithoutThePassword()
    {
        using (var vault = Created()) { vault.SetAutomaticRecording(true, Protector); Assert.True(vault.AutomaticRecordingEnabled); }
        using (var recorder = new SqlCipherVault(Folder))
        {
            // The recorder starts without a password and can write but not read: LoadDay throws
            // until Unlock.
            Assert.True(recorder.TryStartAutomaticRecording(Protector));
            Assert.True(recorder.CanRecord); Assert.False(recorder.IsUnlocked);
            recorder.SaveRecording(Row("a", Noon, Noon.AddMinutes(1)));
            Assert.Throws<InvalidOperationException>(() => recorder.LoadDay(Noon.Date));
            recorder.Unlock(Password);
            Assert.Single(recorder.LoadDay(Noon.Date));
        }
    }

    [Fact]
    public void AutomaticRecordingRefusesForeignKeyFileBadProtectorAndTurnedOff()
    {
        var other = Path.Combine(root, "other");
        using (var vault = Created()) vault.SetAutomaticRecording(true, Protector);
        using (var vault = new SqlCipherVault(other)) { vault.Create(Password); vault.SetAutomaticRecording(true, Protector); }
        var keyFile = Path.Combine(Folder, "recording-key.json");
        var own = File.ReadAllText(keyFile);
        // Replaces this vault's key file with one from another vault that used the same protector.
        // TryStartAutomaticRecording reports the refusal by returning false rather than throwing.
        File.Copy(Path.Combine(other, "recording-key.json"), keyFile, true);
        using (var vault = new SqlCipherVault(Folder)) Assert.False(vault.TryStartAutomaticRecording(Protector));
        File.WriteAllText(keyFile, own);
        // A protector with a different secret file cannot open the restored key file either.
        using (var vault = new SqlCipherVault(Folder)) Assert.False(vault.TryStartAutomaticRecording(new LocalRecordingKeyProtector(Path.Combine(root, "another-user"))));
        using (var vault = new SqlCipherVault(Folder)) { vault.Unlock(Password); vault.SetAutomaticRecording(false, Protector); Assert.False(vault.AutomaticRecordingEnabled); }
        // Once automatic recording is turned off, starting it returns false.
        using (var vault = new SqlCipherVault(Folder)) Assert.False(vault.TryStartAutomaticRecording(Protector));
    }
}
