/*
 * Opens the vault in the folder given as the first argument, creating it with the second argument
 * as password if it does not exist yet and unlocking it otherwise. It then saves a one-minute
 * recording named after the current process, adds the optional third argument as a note, turns on
 * automatic recording and prints today's rows. Invalid arguments and refused access both end with
 * exit code 1.
 */
using PebbleTape.Core;
using PebbleTape.Storage;

if (args.Length < 2) { Console.Error.WriteLine("Usage: dotnet run --project example -- FOLDER PASSWORD [NOTE]"); return 1; }
// Off Windows the DPAPI stand-in from stubs/ keeps its secret under the user's local application data.
IRecordingKeyProtector protector = OperatingSystem.IsWindows() ? new WindowsRecordingKeyProtector()
    : new LocalRecordingKeyProtector(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxvaVan", "PebbleTape", "recording-secret"));
try
{
    using (var vault = new SqlCipherVault(args[0]))
    {
        if (!vault.Exists) vault.Create(args[1]); else vault.Unlock(args[1]);
        var process = System.Diagnostics.Process.GetCurrentProcess().ProcessName; var now = DateTimeOffset.Now;
        vault.SaveRecording(new Activity(Guid.NewGuid().ToString("N"), process, process, "Example run", "Example", now.AddMinutes(-1), now, ActivityKind.Recording));
        if (args.Length > 2) vault.AddNote(new Activity(Guid.NewGuid().ToString("N"), process, process, args[2], "Note", now, now, ActivityKind.Note));
        vault.SetAutomaticRecording(true, protector);
        foreach (var row in vault.LoadDay(DateTime.Today)) Console.WriteLine($"{row.Start:HH:mm:ss} {row.End:HH:mm:ss} {row.Kind} {row.Application} {row.Title}");
    }
    // The first vault is disposed before this one opens the same folder. This instance never
    // unlocks, so starting depends only on what SetAutomaticRecording stored and on the same
    // protector.
    using var recorder = new SqlCipherVault(args[0]);
    Console.WriteLine($"Recorder started: {recorder.TryStartAutomaticRecording(protector)}");
    return 0;
}
catch (Exception exception) when (exception is ArgumentException or VaultAccessException) { Console.Error.WriteLine(exception.Message); return 1; }
