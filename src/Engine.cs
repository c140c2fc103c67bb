/*
 * Brings an install folder up to a signed manifest for one channel, using a journal so an
 * interrupted update can be rolled back. Update first runs Recover, verifies the manifest and
 * refuses an older or altered one, and hashes every listed file. It stages each changed file's
 * content under the scratch folder by sha256, taken from the feed or from a local clean copy, then
 * backs up the current files and replaces the targets in order while persisting its progress. The
 * receipt written at the end is the commit point: Recover treats a journal whose id equals the
 * receipt's as finished and undoes any other.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Ixrirel {
/// <summary>
/// Progress record for the report callback; which fields are filled depends on the phase: bytes
/// while checking and downloading, file indexes while backing up and installing.
/// </summary>
public sealed class Step { public string phase, file; public long current, size, done, total; public double speed; }
/// <summary>
/// previous is the SHA-256 of the backup taken before installing target, or null when the target
/// did not exist.
/// </summary>
public sealed class Change { public Entry target; public string previous; }
/// <summary>
/// started counts the changes that may already have been touched, so Recover undoes only indexes
/// below it.
/// </summary>
public sealed class Journal { public string id; public Change[] changes; public int started; }
/// <summary>
/// Holds the last committed journal id and the exact signed manifest bytes, which later runs
/// compare byte for byte.
/// </summary>
public sealed class Receipt { public string id; public byte[] signed; }

public sealed class Engine {
    readonly string root, state, channel, key, cleanBase;
    readonly Network network;
    readonly Uri feed;
    public Engine(string install, string scratch, string channel, string key, Uri feed, Network network, string cleanBase = null) {
        this.cleanBase = cleanBase;
        root = Path.GetFullPath(install); state = Path.GetFullPath(scratch); this.channel = channel; this.key = key; this.feed = feed; this.network = network;
        // Both folders are refused if they are reparse points; every later path is built through
        // Disk.Safe beneath them.
        Disk.NoLink(root); Disk.NoLink(state); Directory.CreateDirectory(root); Directory.CreateDirectory(state);
    }
    string Work(string path) { return Disk.Safe(state, path); }
    /// <summary>
    /// The channel whitelist is checked before resolving, so even a journal read back from disk
    /// cannot direct writes elsewhere.
    /// </summary>
    string Target(Entry e) { if (!Format.Allowed(channel, e.path)) throw new InvalidDataException("Cale neadministrată."); return Disk.Safe(root, e.path); }
    /// <summary>
    /// FileShare.None makes a second open fail while this stream is held; the caller owns and must
    /// dispose it.
    /// </summary>
    public FileStream Lock() { return new FileStream(Work("update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
    /// <summary>
    /// Undoes changes already started by an unfinished journal, newest first; a journal whose id
    /// matches the receipt already completed and is only deleted. The journal's backups go with it.
    /// </summary>
    public void Recover() {
        string journal = Work("journal.json");
        if (!File.Exists(journal)) return;
        Journal j = Disk.Read<Journal>(journal);
        Guid unused;
        // The id is spliced into backup and temp file names, so only 32 hex digits are accepted.
        if (!Guid.TryParseExact(j.id, "N", out unused)) throw new InvalidDataException("Jurnal invalid.");
        string receipt = Work("installed.json"), backups = Work("backups/" + j.id);
        if (File.Exists(receipt) && Disk.Read<Receipt>(receipt).id == j.id) { File.Delete(journal); if (Directory.Exists(backups)) Directory.Delete(backups, true); return; }
        if (j.started < 0 || j.started > j.changes.Length) throw new InvalidDataException("Jurnal incomplet.");
        for (int i = j.started - 1; i >= 0; i--) {
            Change c = j.changes[i];
            string dest = Target(c.target), part = AdjacentTemp(dest, j.id);
            // Removes a half-written temp that InstallCopy may have left behind.
            if (File.Exists(part)) File.Delete(part);
            // The file already holds its pre-update content, because it was either never replaced
            // or already restored.
            if (c.previous != null && File.Exists(dest) && Disk.Hash(dest) == c.previous) continue;
            // Content that is neither the old nor the new version is reported rather than
            // overwritten.
            if (File.Exists(dest) && !Disk.Matches(dest, c.target))
                throw new IOException("Fișier modificat din exterior; copie disponibilă: " + dest);
            // A null previous means the file did not exist before, so undoing it means deleting
            // it.
            if (c.previous == null) { if (File.Exists(dest)) File.Delete(dest); continue; }
            string backup = Work("backups/" + j.id + "/" + i + ".bak");
            if (!File.Exists(backup) || Disk.Hash(backup) != c.previous)
                throw new IOException("Copie de siguranță invalidă: " + backup);
            InstallCopy(backup, dest, j.id);
        }
        File.Delete(journal); if (Directory.Exists(backups)) Directory.Delete(backups, true);
    }
    /// <summary>
    /// The temp sits in the destination's own folder and is named after the journal id, so Recover
    /// can find it; it is refused if it is a reparse point.
    /// </summary>
    static string AdjacentTemp(string dest, string id) {
        string part = Path.Combine(Path.GetDirectoryName(dest), ".ixrirel-" + id + ".tmp");
        Disk.NoLink(part);
        return part;
    }
    /// <summary>
    /// Stages a flushed copy beside dest and swaps it in with Replace or Move, so dest holds either
    /// its old or its new content. The stale temp is deleted first because CopyDurable opens with
    /// CreateNew.
    /// </summary>
    void InstallCopy(string src, string dest, string id) {
        Directory.CreateDirectory(Path.GetDirectoryName(dest));
        string part = AdjacentTemp(dest, id);
        if (File.Exists(part)) File.Delete(part);
        try {
            Disk.CopyDurable(src, part);
            if (File.Exists(dest)) File.Replace(part, dest, null);
            else File.Move(part, dest);
        } finally { if (File.Exists(part)) File.Delete(part); }
    }
    public async Task<long> Update(Action<Step> report, CancellationToken token) {
        // A previous interrupted run is finished or undone before anything is checked.
        Recover(); token.ThrowIfCancellationRequested();
        byte[] signed = await network.Small(new Uri(feed, channel + "/manifest.json"), 12582912, token).ConfigureAwait(false);
        Catalog catalog = Format.Verify(signed, channel, key);
        string receipt = Work("installed.json");
        if (File.Exists(receipt)) {
            Receipt old = Disk.Read<Receipt>(receipt);
            Catalog current = Format.Verify(old.signed, channel, key);
            // With sequence 7 installed, a manifest at 6 is refused, and one at 7 is accepted only
            // if its signed bytes are identical.
            if (catalog.sequence < current.sequence || (catalog.sequence == current.sequence && !old.signed.SequenceEqual(signed)))
                throw new InvalidDataException("Versiune veche sau înlocuită la aceeași revizie.");
        }
        List<Entry> changes = new List<Entry>(); long total = catalog.files.Sum(x => x.size), done = 0;
        foreach (Entry e in catalog.files) {
            token.ThrowIfCancellationRequested(); report(new Step { phase="Verificare", file=e.path, total=total, done=done, size=e.size });
            // A missing or differing file becomes a change.
            if (!Disk.Matches(Target(e), e)) changes.Add(e); done += e.size;
        }
        // A running client started from this install folder blocks the update; one whose module
        // cannot be read is treated as possibly this one, and one that has exited is ignored.
        if (channel == "game" && changes.Count > 0) {
            foreach (Process process in Process.GetProcessesByName("metin2client")) using (process) {
                try { if (string.Equals(process.MainModule.FileName, Disk.Safe(root, "metin2client.exe"), StringComparison.OrdinalIgnoreCase)) throw new IOException("Închide jocul și apasă REPAIR pentru a aplica actualizarea."); }
                catch (Win32Exception) { throw new IOException("Închide clientul Metin2 înainte de actualizare."); }
                catch (InvalidOperationException) { }
            }
        }
        // Files the feed does not serve must come from the clean base folder; a staged copy that
        // already matches is reused.
        foreach (Entry e in changes.Where(x => !Format.OnFeed(channel, x.path)).ToList()) {
            token.ThrowIfCancellationRequested(); string part = Work("download/" + e.sha256 + ".part");
            if (Disk.Matches(part, e)) continue;
            if (string.IsNullOrWhiteSpace(cleanBase) || !Directory.Exists(cleanBase) || !Disk.Matches(Disk.Safe(cleanBase, e.path), e))
                throw new IOException("Este necesară o copie originală pentru " + e.path + ". Alege folderul clientului de bază în SETTINGS, apoi apasă REPAIR.");
            Directory.CreateDirectory(Path.GetDirectoryName(part)); if (File.Exists(part)) File.Delete(part);
            report(new Step { phase = "Reparare locală", file = e.path }); Disk.CopyDurable(Disk.Safe(cleanBase, e.path), part);
            // Hashed again because the source could change between the check and the copy.
            if (!Disk.Matches(part, e)) throw new IOException("Copia originală s-a modificat.");
        }
        // Staged files are keyed by sha256, so entries with identical content share one download
        // and totalBytes counts each blob once.
        List<Entry> downloads = changes.Where(x => Format.OnFeed(channel, x.path)).GroupBy(x => x.sha256).Select(x => x.First()).ToList();
        // last starts at -300 so the first callback passes the 120 ms throttle; bytes accumulates
        // over all blobs for the speed figure.
        long totalBytes = downloads.Sum(x => x.size), finished = 0, bytes = 0; Stopwatch clock = Stopwatch.StartNew(); long last = -300;
        foreach (Entry e in downloads) {
            string part = Work("download/" + e.sha256 + ".part"); Directory.CreateDirectory(Path.GetDirectoryName(part));
            await network.Fetch(new Uri(feed, "blobs/" + e.sha256), e, part, (amount, n) => {
                bytes += n;
                if (clock.ElapsedMilliseconds - last >= 120 || amount == e.size || n == 0) {
                    last = clock.ElapsedMilliseconds;
                    // Speed in megabytes per second: 30,000,000 bytes after 10 s gives 3.0;
                    // Math.Max prevents division by zero.
                    report(new Step { phase = "Descărcare", file = e.path, current = amount, size = e.size, done = finished + amount, total = totalBytes, speed = bytes / Math.Max(.001, clock.Elapsed.TotalSeconds) / 1000000 });
                }
            }, token).ConfigureAwait(false);
            finished += e.size;
        }
        token.ThrowIfCancellationRequested();
        // With nothing to install and the same manifest already committed, no journal is written;
        // a new manifest with no changes still runs an empty journal so the receipt is updated.
        if (changes.Count == 0 && File.Exists(receipt) && Disk.Read<Receipt>(receipt).signed.SequenceEqual(signed)) return catalog.sequence;
        Journal j = new Journal { id = Guid.NewGuid().ToString("N"), changes = new Change[changes.Count] };
        // Each existing target is copied to backups/<id>/<index>.bak, the same index Recover uses
        // to find it.
        for (int i = 0; i < changes.Count; i++) {
            token.ThrowIfCancellationRequested(); Entry e = changes[i]; string dest = Target(e), backup = null;
            report(new Step { phase = "Copie de siguranță", file = e.path, done = i, total = changes.Count });
            if (File.Exists(dest)) { backup = Work("backups/" + j.id + "/" + i + ".bak"); Directory.CreateDirectory(Path.GetDirectoryName(backup)); Disk.CopyDurable(dest, backup); backup = Disk.Hash(backup); }
            j.changes[i] = new Change { target = e, previous = backup };
        }
        // The journal reaches disk with started at zero before any target is touched.
        Disk.Atomic(Work("journal.json"), Disk.Encode(j));
        // Any failure in this block, cancellation included, runs Recover before rethrowing.
        try {
            for (int i = 0; i < j.changes.Length; i++) {
                Change change = j.changes[i]; Entry e = change.target; string dest = Target(e); token.ThrowIfCancellationRequested();
                // The target must still be exactly what was backed up, or still absent.
                if ((File.Exists(dest) && (change.previous == null || Disk.Hash(dest) != change.previous)) || (!File.Exists(dest) && change.previous != null))
                    throw new IOException("Clientul s-a modificat în timpul actualizării.");
                report(new Step { phase = "Instalare", file = e.path, done = i, total = j.changes.Length });
                // started is persisted before the copy, so a crash during InstallCopy still leaves
                // this index to Recover, whose hash checks handle either outcome.
                j.started = i + 1; Disk.Atomic(Work("journal.json"), Disk.Encode(j));
                InstallCopy(Work("download/" + e.sha256 + ".part"), dest, j.id);
                if (!Disk.Matches(dest, e)) throw new IOException("Verificarea finală a eșuat: " + e.path);
            }
            // Writing the receipt with the journal id commits the update.
            Disk.Atomic(receipt, Disk.Encode(new Receipt { id = j.id, signed = signed }));
        } catch { Recover(); throw; }
        // With the receipt matching the journal id, this only deletes the journal and its backups.
        Recover();
        foreach (Entry e in changes) { string part = Work("download/" + e.sha256 + ".part"); if (File.Exists(part)) File.Delete(part); }
        return catalog.sequence;
    }
}
}
