/*
 * Locates and classifies VISE installations, and works out which package files an install would
 * write. Installation checks one folder and reads its optional JSON manifest to set Kind, the
 * version note and CanUpgrade. Find and Nearby probe fixed subfolder combinations and build an
 * Installation for each folder that holds vise_core.dll. Payload loads the expected hash list from
 * an embedded resource, checks the extracted package against it, and Select returns the keys whose
 * target file differs from it. Paths in this file are built through Files.At, which keeps them
 * under a root and rejects reparse points, while State compares files by SHA-256.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace Modmee.Setup {
    /// <summary>
    /// The constructor does the validation: it throws for any folder that lacks the core files or
    /// has a manifest naming another platform or core library, and all fields stay fixed
    /// afterwards.
    /// </summary>
    public sealed class Installation {
        public readonly string Root;
        public readonly string Kind;
        public readonly string VersionText;
        public readonly bool CanUpgrade, IsLmb, HasSlots;
        public readonly int SlotCount;
        public readonly string Note;
        /// <summary>
        /// Manifest versions at or above this one need no runtime update.
        /// </summary>
        public const string Upgrade = "0.6.2";
        static readonly StringComparer Paths = StringComparer.OrdinalIgnoreCase;

        public override string ToString() { return Kind + "    " + Root; }

        /// <summary>
        /// Returns null for a missing field or a value that is not a string, so the comparisons
        /// with expected strings simply fail.
        /// </summary>
        static string Value(Dictionary<string,object> data, string field) {
            object value; return data.TryGetValue(field, out value) ? value as string : null;
        }
        public Installation(string folder) {
            // The trailing separator is trimmed, so "C:\" becomes "C:" and fails the length check
            // below.
            Root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
            if (Root.Length<3 || !Directory.Exists(Root))
                throw new IOException("Select a VISE installation folder.");
            Files.NoLinks(Root);
            string core = Files.At(Root, "vise_core.dll");
            string plugins = Files.At(Root, "plugins");
            string manifest = Files.At(Root,"vise-bundle.json");
            // A folder qualifies only with vise_core.dll and a plugins folder, plus either the
            // manifest or plugins/vise-menu.asi.
            if (!File.Exists(core) || !Directory.Exists(plugins) ||
                (!File.Exists(manifest) && !File.Exists(Files.At(Root, "plugins/vise-menu.asi"))))
                throw new IOException("VISE was not found. Select the folder containing vise_core.dll and plugins.");
            var parent = Directory.GetParent(Root);
            string host = parent.FullName;
            // LMB means a loader in the parent's mods folder, or Root being bin\vise with
            // launcher.cmd two levels up. It is tested first, so it takes priority over Vodka.
            IsLmb = File.Exists(Path.Combine(host, "mods", "vise_loader.dll")) ||
                (Paths.Equals(Path.GetFileName(Root), "vise") && Paths.Equals(parent.Name, "bin") && parent.Parent != null &&
                File.Exists(Path.Combine(parent.Parent.FullName, "launcher.cmd")));
            bool vodka = File.Exists(Path.Combine(Root, "vodka.exe")) ||
                (Paths.Equals(Path.GetFileName(Root), "bin") && File.Exists(Path.Combine(host,"vodka.exe")));
            Kind = IsLmb ? "LMB" : vodka ? "Vodka" : "VISE";
            SlotCount = Directory.GetFiles(plugins, "modmee_character_*.asi").Length;
            HasSlots = SlotCount>0;
            VersionText = "unknown";
            Note = "Version unknown. Only the editor can be installed.";
            // Without a manifest the version stays "unknown" and CanUpgrade stays false.
            if (File.Exists(manifest)) {
                if (new FileInfo(manifest).Length>65536) throw new InvalidDataException("Unexpected VISE manifest size.");
                var data = new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(manifest));
                if (data == null || Value(data,"platform")!="windows-x64" || Value(data,"core_library")!="vise_core.dll")
                    throw new InvalidDataException("Expected a Windows x64 VISE installation.");
                Version current;
                // An unparsable version leaves the unknown text and note in place, even though the
                // platform checks passed.
                if (!Version.TryParse(Value(data,"version"), out current)) return;
                VersionText = current.ToString();
                if (current >= new Version(Upgrade)) {
                    Note = "VISE is current or newer. No runtime update needed."; return;
                }
                // An update needs exact build and schema strings. For example, version 0.5.0 with
                // both matching gives CanUpgrade true and the older-runtime note, while 0.5.2 up
                // to below 0.6.2 gives the optional-update note.
                if (Value(data,"target_build")!="1.0.2.1" || Value(data,"schema")!="vise.bundle_manifest.v1") {
                    Note="Different game build or VISE layout. Runtime update unavailable."; return;
                }
                CanUpgrade = true;
                Note = current < new Version("0.5.2")
                    ? "Older runtime. Custom characters need VISE hook support."
                    : "The VISE update is optional. Modmee checks features at runtime.";
            }
        }
        /// <summary>
        /// Tries 5 names by 4 relative paths, 20 candidates, skipping duplicate full paths. Failed
        /// candidates are left out, and error keeps only the most recent failure's message.
        /// </summary>
        public static List<Installation> Find(string folder, out string error) {
            var installs = new List<Installation>(); error=null;
            var selected = new DirectoryInfo(folder);
            if (!selected.Exists) {error="Folder not found.";return installs;}
            // Picking the plugins folder itself moves the search up to its parent.
            if (Paths.Equals(selected.Name, "plugins") && selected.Parent != null) selected=selected.Parent;
            var tried = new HashSet<string>(Paths); var relative=new[] {"", "bin", "bin/vise", "vise"};
            var names = new[] { "", "vodka", "lmb", "larp", "larp-more-better" };
            foreach (var name in names) foreach (var rel in relative) {
                string full = Path.GetFullPath(Path.Combine(selected.FullName, name, rel));
                if (!tried.Add(full) || !File.Exists(Path.Combine(full,"vise_core.dll"))) continue;
                try {installs.Add(new Installation(full));} catch (Exception ex) {error=ex.Message;}
            }
            return installs;
        }
        /// <summary>
        /// Searches the folder and its parent, skipping a directory that has no parent, such as a
        /// drive root. Results are deduplicated by Root, ignoring case.
        /// </summary>
        public static List<Installation> Nearby(string folder) {
            var current = new DirectoryInfo(folder);
            var all = new List<Installation>(); string ignored;
            foreach (var dir in new[]{current, current.Parent})
                if (dir!=null && dir.Parent!=null)
                    foreach (var target in Find(dir.FullName, out ignored))
                        if (!all.Any(x => Paths.Equals(target.Root, x.Root))) all.Add(target);
            return all;
        }
    }

    public static class Files {
        /// <summary>
        /// Walks from the path up through every ancestor until GetDirectoryName returns null, and
        /// throws at the first reparse point.
        /// </summary>
        public static void NoLinks(string path) {
            while (!string.IsNullOrEmpty(path)) {
                try {
                    if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                        throw new IOException("Choose a real folder without links or junctions. Check " + path);
                } catch (FileNotFoundException) {
                } catch (DirectoryNotFoundException) {}
                path = Path.GetDirectoryName(path);
            }
        }
        /// <summary>
        /// The result must lie strictly below root: "..\x" or root itself throws. Every existing
        /// part of the result is then checked for links.
        /// </summary>
        public static string At(string root, string name) {
            string full = Path.GetFullPath(Path.Combine(root,name));
            if (!full.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("Invalid path.");
            NoLinks(full);
            return full;
        }

        /// <summary>
        /// Lowercase hex with dashes removed, 64 characters, the same format the resource list and
        /// journal use.
        /// </summary>
        public static string Hash(string path) {
            using (var stream = File.OpenRead(path)) using (var sha = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// Returns "-" for an absent file and the hash otherwise, so absence and content compare as
        /// one string. A folder at the path throws.
        /// </summary>
        public static string State(string path) {
            if (Directory.Exists(path)) throw new IOException("A folder occupies " + path);
            return File.Exists(path) ? Hash(path) : "-";
        }
    }

    public sealed class Payload {
        public readonly string Root;
        internal readonly Dictionary<string, string> Expected = new Dictionary<string, string>();
        public Payload(string folder) {
            Root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
            // Each row is a 64-character hash, two skipped characters, then the key from column
            // 66. A shorter row throws in Substring, and a duplicate key throws in Add.
            using (var stream = typeof(Payload).Assembly.GetManifestResourceStream("files"))
            using (var reader = new StreamReader(stream)) {
                string row;
                while ((row = reader.ReadLine())!=null) {
                    string key = row.Substring(66);
                    if (!key.StartsWith("editor/") && !key.StartsWith("runtime/")) throw new InvalidDataException("Unknown payload.");
                    Expected.Add(key, row.Substring(0,64));
                }
            }
        }
        /// <summary>
        /// Every listed file in the extracted package must match its hash. The method returns how
        /// many were checked.
        /// </summary>
        public int Verify() {
            foreach (var item in Expected.Keys) if (Files.State(Files.At(Root, item)) != Expected[item])
                throw new IOException("Package incomplete or changed. Re-extract the ZIP. Check " + item);
            return Expected.Count;
        }
        /// <summary>
        /// Drops the first segment: "runtime/plugins/x.asi" becomes "plugins/x.asi".
        /// </summary>
        internal static string Relative(string key) {return key.Substring(key.IndexOf('/')+1);}
        public List<string> Select(Installation target, bool upgrade) {
            if (upgrade && !target.CanUpgrade) throw new IOException("Runtime upgrade unavailable. Refresh the selected installation.");
            if (target.Root.StartsWith(Root+Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Select the game or VISE installation outside the package.");
            var keep = new List<string>();
            // Ordinal order keeps the list stable, which fixes the backup file numbering in
            // Transaction.
            foreach (var key in Expected.Keys.OrderBy(x => x,StringComparer.Ordinal)) {
                string relative = Relative(key);
                // Editor files always apply. Runtime files apply only with upgrade, and runtime
                // plugins only if the target already has that file, so no new plugin is added.
                bool apply = !key.StartsWith("runtime/") || (upgrade &&
                    (!relative.StartsWith("plugins/") || File.Exists(Files.At(target.Root,relative))));
                // Targets already matching the expected hash are left out.
                if (apply && Files.State(Files.At(target.Root,relative)) != Expected[key]) keep.Add(key);
            }
            return keep;
        }
    }
}
