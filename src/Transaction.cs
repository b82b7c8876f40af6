/*
 * Applies and reverts a package install as a journaled transaction under the target's
 * Modmee-backups folder. Install stages verified .new copies and .bak backups in a fresh
 * directory, writes a journal of "key old new" lines, then replaces the targets. Undo and a failed
 * Install run Restore, which checks every entry before writing and then walks the entries in
 * reverse. The journal's file name carries the state: writing.txt, pending.txt while targets
 * change, installed.txt when done, and restored.txt after rollback. Install and Undo hold
 * writer.lock for their whole run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Modmee.Setup {
    public sealed class Transaction {
        readonly Payload payload;
        readonly string root, history;
        public Transaction(Payload package, string target) {
            payload = package;
            // Building an Installation checks the target again and gives the normalized root.
            root = new Installation(target).Root;
            history = Files.At(root, "Modmee-backups");
        }
        /// <summary>
        /// Ordinal descending order puts the newest first, because each id begins with a
        /// fixed-width UTC timestamp. Restored directories are skipped, so repeated Undo calls step
        /// back through older installs.
        /// </summary>
        public string Last() {
            if (!Directory.Exists(history)) return null;
            foreach (var dir in Directory.GetDirectories(history).OrderByDescending(x => x, StringComparer.Ordinal))
                if (Regex.IsMatch(Path.GetFileName(dir), @"^\d{21}-[a-f0-9]{32}$") &&
                    (File.Exists(Files.At(dir,"pending.txt")) || File.Exists(Files.At(dir,"installed.txt")))) return dir;
            return null;
        }
        public bool Interrupted() {
            string dir=Last(); return dir!=null && File.Exists(Files.At(dir,"pending.txt"));
        }
        /// <summary>
        /// FileShare.None makes a second Install or Undo fail while this stream is open.
        /// DeleteOnClose removes the lock when it is disposed.
        /// </summary>
        FileStream Writer() {
            Directory.CreateDirectory(history);
            return new FileStream(Files.At(history,"writer.lock"), FileMode.OpenOrCreate, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
        }
        /// <summary>
        /// Opening with FileShare.None throws while another handle holds the file, which stops work
        /// while a process still uses it. A missing file passes.
        /// </summary>
        static void Closed(string path) {
            if (!File.Exists(path)) return;
            using (File.Open(path, FileMode.Open, FileAccess.Read, FileShare.None)) {}
        }
        class Entry { public string Key, Old, Dest, Fresh, Saved; }
        /// <summary>
        /// Index i names i.bak and i.new, so the same key order gives the same file names in
        /// Install and Restore. Keys from another package are rejected.
        /// </summary>
        Entry Make(string dir, string key, int i) {
            if (!payload.Expected.ContainsKey(key)) throw new IOException("Backup belongs to another package.");
            return new Entry {Key=key, Dest=Files.At(root,Payload.Relative(key)), Saved=Files.At(dir,i+".bak"), Fresh=Files.At(dir,i+".new")};
        }
        public string Install(bool upgrade) {
            payload.Verify();
            using (Writer()) {
                if (Interrupted()) throw new IOException("Recover the interrupted installation first.");
                Closed(Files.At(root,"vise_core.dll"));
                var target = new Installation(root);
                var wanted = payload.Select(target, upgrade);
                // A null result means nothing needed writing, and no backup directory is created.
                if (wanted.Count==0) return null;
                string id = DateTime.UtcNow.ToString("yyyyMMddHHmmssfffffff", CultureInfo.InvariantCulture)+"-"+Guid.NewGuid().ToString("N");
                string dir = Files.At(history,id);
                var work = new List<Entry>();
                // Each target's state is recorded before anything is copied, and later checks
                // compare against it.
                foreach (string key in wanted) {var one=Make(dir,key,work.Count); Closed(one.Dest); one.Old=Files.State(one.Dest); work.Add(one);} 
                Directory.CreateDirectory(dir);
                // Staging runs outside the try. A failure here leaves a directory with no journal,
                // which Last ignores.
                foreach (var one in work) {
                    File.Copy(Files.At(payload.Root,one.Key),one.Fresh);
                    if (Files.Hash(one.Fresh)!=payload.Expected[one.Key]) throw new IOException("Package changed.");
                    if (one.Old!="-") {
                        File.Copy(one.Dest,one.Saved);
                        if (Files.Hash(one.Saved)!=one.Old) throw new IOException("File changed during backup.");
                    }
                }
                string pending = Files.At(dir,"pending.txt");
                // The journal is written as writing.txt and then renamed, so a half-written
                // journal never counts as pending.
                File.WriteAllLines(Files.At(dir,"writing.txt"), work.Select(r => r.Key+" "+r.Old+" "+payload.Expected[r.Key]), System.Text.Encoding.UTF8);
                File.Move(Files.At(dir,"writing.txt"),pending);
                try {
                    foreach (var one in work) {
                        Directory.CreateDirectory(Path.GetDirectoryName(one.Dest));
                        Files.NoLinks(one.Dest);
                        // Checking again right before the write catches any edit made since
                        // staging.
                        if (Files.State(one.Dest)!=one.Old) throw new IOException("File changed: "+one.Dest);
                        // New files are moved into place and existing ones replaced. No backup
                        // name is passed because the .bak is already kept.
                        if (one.Old=="-") File.Move(one.Fresh,one.Dest); else File.Replace(one.Fresh,one.Dest,null);
                        if (Files.Hash(one.Dest)!=payload.Expected[one.Key]) throw new IOException("Write failed: "+one.Dest);
                    }
                    File.Move(pending,Files.At(dir,"installed.txt"));
                    return dir;
                } catch (Exception ex) {
                    // If rollback also fails, pending.txt stays and the message names the
                    // directory, so Interrupted blocks further installs until recovery.
                    try {Restore(dir);} catch (Exception rb) {throw new IOException("Install stopped. Close the game and use Recover. "+ex.Message+"\n"+rb.Message+"\nBackup: "+dir);}
                    throw new IOException("Rolled back the failed install. "+ex.Message);
                }
            }
        }
        public void Undo(string expected) {
            using (Writer()) {
                string dir=Last();
                // The caller must name the newest live backup. Otherwise the state shown to the
                // user may be out of date.
                if (dir==null || !string.Equals(dir,expected,StringComparison.OrdinalIgnoreCase)) throw new IOException("Backup changed. Refresh the installation.");
                Closed(Files.At(root,"vise_core.dll"));
                Restore(dir);
            }
        }
        void Restore(string dir) {
            string log=Files.At(dir,"pending.txt");
            if (!File.Exists(log)) log=Files.At(dir,"installed.txt");
            if (new FileInfo(log).Length>32768) throw new IOException("Invalid journal.");
            var work=new List<Entry>();
            // Validation pass: every row needs three fields, an old state of "-" or 64 hex
            // characters, and a unique key. No file is changed until all rows pass.
            foreach (var row in File.ReadAllLines(log)) {
                var parts=row.Split(' ');
                if (parts.Length!=3 || !Regex.IsMatch(parts[1], "^(-|[0-9a-f]{64})$") ||
                    work.Any(r => r.Key==parts[0])) throw new IOException("Invalid backup entry.");
                var one=Make(dir,parts[0],work.Count); 
                // The recorded new hash must equal the current payload's, so only the same package
                // can revert its own files.
                if (payload.Expected[one.Key]!=parts[2]) throw new IOException("Use the original version of the installer to undo these files.");
                one.Old=parts[1];
                if (one.Old!="-" && Files.State(one.Saved)!=one.Old) throw new IOException("Original backup missing or changed: "+one.Saved);
                string now=Files.State(one.Dest); 
                // Each target must hold either its old or its new content. Anything else throws
                // before any file changes.
                if (now!=one.Old) {
                    if (now!=parts[2]) throw new IOException("A newer edit is present. Kept "+one.Dest);
                    Closed(one.Dest);
                }
                work.Add(one);
            }
            if (work.Count==0) throw new IOException("Empty backup journal.");
            // Renaming installed back to pending makes an interrupted restore show as Interrupted,
            // so a later run resumes it.
            if (Path.GetFileName(log)=="installed.txt") {
                string pending=Files.At(dir,"pending.txt");
                File.Move(log,pending); log=pending;
            }
            work.Reverse();
            foreach (var one in work) {
                string now=Files.State(one.Dest);
                // Entries already back in their old state are skipped, so a restore can be rerun.
                if (now==one.Old) continue;
                if (now!=payload.Expected[one.Key]) throw new IOException("File changed. Kept "+one.Dest);
                // A file the install created is moved aside as a .removed file rather than
                // deleted.
                if (one.Old=="-") File.Move(one.Dest,Files.At(dir,Guid.NewGuid().ToString("N")+".removed"));
                else {
                    // Restoring through a verified temporary copy keeps the .bak for a retry.
                    string tmp=Files.At(dir,Guid.NewGuid().ToString("N")+".restore");
                    File.Copy(one.Saved,tmp); if (Files.Hash(tmp)!=one.Old) throw new IOException("Backup changed.");
                    File.Replace(tmp,one.Dest,null);
                }
                if (Files.State(one.Dest)!=one.Old) throw new IOException("Restore failed. Retry recovery.");
            }
            // After the rename to restored.txt, Last skips this directory.
            File.Move(log,Files.At(dir,"restored.txt"));
        }
    }
}
