/*
 * A command-line helper that takes an operation, a target folder, a JSON policy path and an output
 * path, and answers through an INI-style result file and an exit code. Main parses the arguments,
 * checks the policy against the compiled constants, canonicalizes the target, opens the
 * current-user registry and reads any earlier registration before dispatching on the operation.
 * Ownership of a folder is proven either by a marker JSON whose id matches a per-install registry
 * key, or by older matching product and uninstall entries plus known runtime hashes. Register
 * writes registry keys, shortcuts and then the marker, while Unregister removes only entries whose
 * recorded id and location match the target. The static fields are set in Main before any helper
 * reads them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Win32;

internal static class InstallPolicy {
    const string Product = "2a-ledger-desktop-production-v1";
    const string Revision = "0.5.26";
    const string RuntimeVersion = "0.5.26";
    const string ProductKey = @"Software\SolbeTix LLC\2A Ledger";
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
    const string MarkerName = "2A-Ledger-Installation.json";
    /// <summary>
    /// Opened in Main on the 64-bit view of the current user's hive; every registry read, write and
    /// delete below goes through it, and Main's finally disposes it.
    /// </summary>
    static RegistryKey hive;
    /// <summary>
    /// The parsed policy: "files" entries carry path, bytes and sha256, and "knownRuntimes" entries
    /// carry exeSHA256 and asarSHA256 pairs.
    /// </summary>
    static Dictionary<string, object> policy;
    static string output, operation, target;
    static bool separate, noShortcuts;
    /// <summary>
    /// DeserializeObject yields Dictionary&lt;string, object&gt; for JSON objects and object[] for
    /// arrays, which is what D and A expect; the 1 MiB limit applies to both reading and
    /// serializing.
    /// </summary>
    static JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 1024 * 1024 };

    /// <summary>
    /// Any JSON value that is not an object, such as a string inside "files", aborts the whole
    /// operation with one generic message.
    /// </summary>
    static Dictionary<string, object> D(object o) {
        var d = o as Dictionary<string, object>; if (d == null) throw new Exception("Invalid installation metadata.");
        return d;
    }
    /// <summary>
    /// Missing and null values both read as "", so Eq treats an absent registry value or JSON field
    /// as equal to an empty one; numbers are stringified, so schema 1 reads as "1".
    /// </summary>
    static string S(Dictionary<string, object> d, string n) { object v; return d.TryGetValue(n, out v) && v != null ? Convert.ToString(v) : ""; }
    /// <summary>
    /// A missing or non-array value gives an empty array, so the loops over "files",
    /// "knownRuntimes" or "shortcuts" then do nothing.
    /// </summary>
    static object[] A(Dictionary<string, object> d, string n) { object v; return d.TryGetValue(n, out v) && v is object[] ? (object[])v : new object[0]; }
    static bool Eq(string a, string b) { return string.Equals(a ?? "", b ?? "", StringComparison.OrdinalIgnoreCase); }
    static void Need(bool ok, string message) { if (!ok) throw new Exception(message); }
    /// <summary>
    /// Produces 64 lowercase hex digits with no dashes; policy hashes are compared with ==, so they
    /// must use the same lowercase form.
    /// </summary>
    static string Hash(string p) { using (var f = File.OpenRead(p)) using (var h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(f)).Replace("-", "").ToLowerInvariant(); }
    /// <summary>
    /// Returns null only for a missing file or folder; access errors still propagate to the caller.
    /// </summary>
    static FileAttributes? Attributes(string p) { try { return File.GetAttributes(p); } catch (FileNotFoundException) { return null; } catch (DirectoryNotFoundException) { return null; } }
    static Dictionary<string, object> ReadJson(string p) { return D(json.DeserializeObject(File.ReadAllText(p, Encoding.UTF8))); }

    /// <summary>
    /// Example: "d:/Apps/Ledger/" becomes "d:\Apps\Ledger\", passes every check, and comes back as
    /// "d:\Apps\Ledger" with no trailing backslash, so it compares equal to stored registry
    /// locations.
    /// </summary>
    static string Canonical(string p) {
        Need(!string.IsNullOrWhiteSpace(p), "Choose an absolute local drive folder.");
        p = p.Replace('/', '\\');
        // Requires a drive letter followed by a backslash, so UNC and relative paths fail; any
        // later colon, as in an alternate data stream suffix, is rejected along with wildcards,
        // pipes, quotes and control characters.
        Need(Regex.IsMatch(p, @"^[A-Za-z]:\\") && !p.Substring(2).Contains(":") && !Regex.IsMatch(p, "[<>\"|?*\\x00-\\x1f]"), "Choose an absolute local drive folder without invalid filename characters.");
        // Windows strips trailing spaces and periods from names, so "Ledger." and "Ledger" would
        // name one folder; rejecting them keeps one spelling per folder, while "." and ".." pass
        // here and are resolved by GetFullPath.
        var tail = p.Substring(3); foreach (var c in tail.Split('\\')) Need(c == "" || c == "." || c == ".." || !Regex.IsMatch(c, "[ .]$"), "Folder components must not end in a space or period.");
        // For a bare root such as "C:\" this yields "C:", which SafeTarget then rejects by its
        // length check.
        return Path.GetFullPath(p).TrimEnd('\\');
    }
    static Dictionary<string, object> ReadKey(string name) {
        var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        // A missing key gives an empty dictionary rather than an error; value names are matched
        // case-insensitively.
        using (var k = hive.OpenSubKey(name)) if (k != null) foreach (var n in k.GetValueNames()) result[n] = k.GetValue(n);
        return result;
    }
    static void WriteKey(string name, Dictionary<string, object> values) {
        // Creates the key if needed and overwrites only the named values; other values already in
        // the key stay.
        using (var k = hive.CreateSubKey(name)) foreach (var i in values) k.SetValue(i.Key, i.Value);
    }

    static void SafeTarget(string p) {
        // Rejects the drive root itself, so "C:" (length 2) fails and "C:\A" passes.
        Need(p.Length > 3 && !Eq(p, Path.GetPathRoot(p).TrimEnd('\\')), "A drive root cannot be an installation folder.");
        var drive = new DriveInfo(Path.GetPathRoot(p));
        // Only connected fixed or removable drives pass; network, optical, RAM and not-ready
        // drives are refused.
        Need(drive.IsReady && (drive.DriveType == DriveType.Fixed || drive.DriveType == DriveType.Removable), "Choose a connected local drive; network locations are not supported.");
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd('\\');
        // The prefix check adds a backslash, so "C:\WindowsApps" is not mistaken for a subfolder
        // of "C:\Windows".
        Need(!Eq(p, windows) && !p.StartsWith(windows + "\\", StringComparison.OrdinalIgnoreCase), "Windows and its subfolders cannot be installation targets.");
        // Only exact equality with these roots is refused, so a product subfolder beneath them
        // passes; a folder that is not defined for this account returns "" and is skipped.
        foreach (var f in new[] { Environment.SpecialFolder.System, Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolder.UserProfile, Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.LocalApplicationData }) {
            var root = Environment.GetFolderPath(f).TrimEnd('\\'); Need(root == "" || !Eq(p, root), "Choose a product subfolder, not the " + f + " root.");
        }
        var profileRoot = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Refuses the folder that holds all user profiles, for example the parent of
        // "C:\Users\name".
        Need(profileRoot == "" || !Eq(p, Directory.GetParent(profileRoot).FullName), "The Windows user-profile root cannot be an installation folder.");
        // Walks from the target up to the drive root; parts that do not exist yet are skipped, so
        // a folder still to be created passes, but every existing part must be a real directory
        // and not a junction or symbolic link.
        for (var cur = p; cur != null; cur = Directory.GetParent(cur) != null ? Directory.GetParent(cur).FullName : null) {
            var a = Attributes(cur); if (a == null) continue;
            Need((a.Value & FileAttributes.ReparsePoint) == 0, "Junctions and symbolic links are not supported in the target path.");
            Need((a.Value & FileAttributes.Directory) != 0, "The target or an ancestor is a file.");
        }
    }
    static string PayloadPath(string p, Dictionary<string, object> f) {
        // Policy paths are relative and use forward slashes only; ".." segments and any segment
        // named Data, backups or vault, in any case, are rejected. Example: "resources/app.asar"
        // passes, "x/../y" and "data/a.db" fail.
        var rel = S(f, "path"); Need(rel != "" && !Path.IsPathRooted(rel) && rel.IndexOf(':') < 0 && !rel.Contains("\\") && !Regex.IsMatch(rel, @"(^|/)\.\.(/|$)") && !Regex.IsMatch(rel, @"(^|/)(Data|backups|vault)(/|$)", RegexOptions.IgnoreCase), "Invalid immutable payload path.");
        return Path.Combine(p, rel.Replace('/', '\\'));
    }
    /// <summary>
    /// Runs SafeTarget on each payload file's folder chain and requires any existing payload path
    /// to be a plain file; missing files pass.
    /// </summary>
    static void SafeLayout(string p) {
        foreach (var o in A(policy, "files")) {
            var path = PayloadPath(p, D(o)); SafeTarget(Path.GetDirectoryName(path)); var a = Attributes(path);
            if (a != null) { Need((a.Value & FileAttributes.ReparsePoint) == 0, "A supplied program file is a link. No files will be changed."); Need((a.Value & FileAttributes.Directory) == 0, "A program file path is occupied by a folder. No files will be changed."); }
        }
    }
    /// <summary>
    /// Root holds the earlier location (canonical once checked) or ""; Owned becomes true only
    /// through the checks in Existing, and Reason is the message reported to the caller.
    /// </summary>
    sealed class Registration { internal bool Owned; internal Dictionary<string, object> ProductValues, UninstallValues; internal string Root = "", Reason = "No earlier primary registration."; }

    /// <summary>
    /// Both the executable and the asar archive must exist, not be links, and match one
    /// knownRuntimes entry together; a matching exe hash with a different asar hash does not count.
    /// </summary>
    static bool KnownRuntime(string p) {
        var exe = Path.Combine(p, "2A Ledger.exe"); var asar = Path.Combine(p, @"resources\app.asar");
        if (!File.Exists(exe) || !File.Exists(asar)) return false;
        if (((File.GetAttributes(exe) | File.GetAttributes(asar)) & FileAttributes.ReparsePoint) != 0) return false;
        var eh = Hash(exe); var ah = Hash(asar);
        foreach (var o in A(policy, "knownRuntimes")) { var r = D(o); if (eh == S(r, "exeSHA256") && ah == S(r, "asarSHA256")) return true; }
        return false;
    }
    static Dictionary<string, object> OwnedMarker(string p) {
        // Returns null when there is no marker; a marker that exists but fails any check throws
        // instead.
        var m = Path.Combine(p, MarkerName); if (!File.Exists(m)) return null;
        Need((File.GetAttributes(m) & FileAttributes.ReparsePoint) == 0, "Installation ownership marker is a link.");
        var d = ReadJson(m); Guid g;
        // The stored root must canonicalize to this folder, so a marker copied in from another
        // folder is refused.
        Need(S(d, "schema") == "1" && S(d, "product") == Product && Guid.TryParse(S(d, "installId"), out g) && Eq(Canonical(S(d, "root")), p), "Installation ownership marker could not be verified. Preserve this folder and choose another location.");
        // Normalizes the id to lowercase hyphenated form, so the per-install key path is the same
        // however the marker spelled the GUID.
        var id = Guid.Parse(S(d, "installId")).ToString("D");
        var registered = ReadKey(ProductKey + @"\Installations\" + id);
        Need(Eq(S(registered, "InstallLocation"), p) && Eq(S(registered, "InstallId"), id), "Installation marker and its registration disagree. No files will be overwritten.");
        return d;
    }
    static Registration Existing() {
        // Reads the primary product key and the unsuffixed uninstall entry; the product key's
        // location wins, and the uninstall entry is only the fallback.
        var r = new Registration { ProductValues = ReadKey(ProductKey), UninstallValues = ReadKey(UninstallKey + @"\2ALedger") };
        r.Root = S(r.ProductValues, "InstallLocation"); if (r.Root == "") r.Root = S(r.UninstallValues, "InstallLocation");
        if (r.Root == "") return r;
        r.Reason = "The earlier location record does not establish an applicable owned installation. Its folder and Data will be preserved.";
        // Any exception below, from an unsafe path to a bad marker, leaves Owned false and
        // replaces Reason; the earlier folder is reported but not treated as owned.
        try {
            r.Root = Canonical(r.Root); SafeTarget(r.Root); SafeLayout(r.Root);
            var marker = OwnedMarker(r.Root);
            // Marker route: the primary key's id must equal the marker id, the runtime must be
            // known, and the per-install uninstall entry must carry the same id and location.
            if (marker != null && Eq(S(r.ProductValues, "InstallId"), S(marker, "installId")) && KnownRuntime(r.Root)) {
                var u = ReadKey(UninstallKey + @"\2ALedger-" + S(marker, "installId"));
                if (Eq(S(u, "InstallId"), S(marker, "installId")) && Eq(S(u, "InstallLocation"), r.Root)) { r.Owned = true; r.Reason = "Verified owned application and matching per-install registration. Upgrade it or explicitly install a separate copy."; return r; }
            }
            // Route without a marker: both stored locations must canonicalize to the root, the
            // uninstall command must be the quoted uninstaller in that root, and the runtime must
            // be known.
            if (S(r.ProductValues, "InstallLocation") != "" && S(r.UninstallValues, "InstallLocation") != "" && Eq(Canonical(S(r.ProductValues, "InstallLocation")), r.Root) && Eq(Canonical(S(r.UninstallValues, "InstallLocation")), r.Root) && Eq(S(r.UninstallValues, "UninstallString"), '"' + Path.Combine(r.Root, "Uninstall 2A Ledger.exe") + '"') && KnownRuntime(r.Root)) { r.Owned = true; r.Reason = "Verified earlier application and matching registration. Upgrade it or explicitly install a separate copy."; }
        } catch { r.Reason = "The earlier registration is unresolved or its path is unsafe. Its files and Data remain untouched."; }
        return r;
    }
    /// <summary>
    /// Id is reused from an existing marker or freshly generated; Primary decides whether Register
    /// may rewrite the primary product key.
    /// </summary>
    sealed class Plan { internal string Id; internal bool Primary; internal Dictionary<string, object> Marker; }
    static Plan TargetPlan(Registration r) {
        SafeTarget(target); SafeLayout(target); var existing = OwnedMarker(target);
        var hasProgram = File.Exists(Path.Combine(target, "2A Ledger.exe"));
        var known = KnownRuntime(target);
        // A program executable whose hashes match no known runtime blocks the install, even when a
        // marker is present.
        Need(!hasProgram || known, "This folder contains an unrecognized application. Choose a new folder; no files or Data have changed.");
        // With neither a marker nor a known runtime, every payload path must be absent, so no
        // unmanaged file or folder is overwritten.
        if (existing == null && !known) foreach (var f in A(policy, "files")) Need(!File.Exists(PayloadPath(target, D(f))) && !Directory.Exists(PayloadPath(target, D(f))), "This folder contains unmanaged program files. Choose a new folder; existing Data is preserved.");
        // An earlier registration elsewhere requires -Separate; without it, installing to a new
        // folder throws here.
        Need(r.Root == "" || Eq(r.Root, target) || separate, "Choose Upgrade existing installation, or explicitly choose Install a separate copy. The earlier folder and Data will remain unchanged.");
        // Primary when nothing was registered, when upgrading the owned root in place, or when
        // this marker's folder is already the recorded primary. Example: -Separate into a new
        // folder while an earlier root exists gives Primary false.
        return new Plan { Id = existing == null ? Guid.NewGuid().ToString("D") : S(existing, "installId"), Marker = existing, Primary = r.Root == "" || (Eq(r.Root, target) && r.Owned) || (existing != null && Eq(S(r.ProductValues, "InstallLocation"), target) && Eq(S(r.ProductValues, "InstallId"), S(existing, "installId"))) };
    }

    static void Closed() {
        var exe = Path.Combine(target, "2A Ledger.exe");
        if (!File.Exists(exe)) return;
        // An exclusive read-write open fails while the executable is running, but any failure,
        // including a permissions error, gives the same "close" message.
        try { using (File.Open(exe, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { } }
        catch { Need(false, "Close this installation of 2A Ledger before continuing. No files or Data have changed."); }
    }
    static void Result(string status, string reason, Dictionary<string, object> extra) {
        // Carriage returns and line feeds become spaces so a message cannot start a new key line
        // in the result file.
        var lines = new List<string> { "[Policy]", "Status=" + status, "Reason=" + reason.Replace('\r', ' ').Replace('\n', ' ') };
        foreach (var kv in extra) lines.Add(kv.Key + "=" + Convert.ToString(kv.Value).Replace('\r', ' ').Replace('\n', ' '));
        // Written as UTF-16 and replaced on each call; the error path in Main can overwrite an
        // earlier result.
        File.WriteAllLines(output, lines.ToArray(), Encoding.Unicode);
    }
    /// <summary>
    /// Late-bound call through reflection, used for the WScript.Shell COM object and its shortcut
    /// objects.
    /// </summary>
    static object Com(object o, string name, BindingFlags flags, params object[] args) { return o.GetType().InvokeMember(name, flags, null, o, args); }
    static void Shortcuts(Dictionary<string, object> marker, Plan plan) {
        // Starts from the shortcuts the earlier marker recorded, so with -NoShortcuts they stay on
        // record for a later uninstall.
        var result = new List<object>(); if (plan.Marker != null) result.AddRange(A(plan.Marker, "shortcuts"));
        if (!noShortcuts) {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "2A Ledger"); Directory.CreateDirectory(folder);
            var shell = Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell"); result.Clear();
            foreach (var name in new[] { "2A Ledger", "Uninstall 2A Ledger" }) {
                // The name ends with the first 8 characters of the id, so separate copies get
                // distinct names: id "3f2a9c1e-..." gives "... - 3f2a9c1e.lnk".
                var exe = Path.Combine(target, name + ".exe"); var lnk = Path.Combine(folder, name + " - " + plan.Id.Substring(0, 8) + ".lnk");
                var link = Com(shell, "CreateShortcut", BindingFlags.InvokeMethod, lnk);
                // An existing shortcut with this name is reused only if it already points at the
                // same executable; otherwise registration stops.
                if (File.Exists(lnk)) Need(Eq(Convert.ToString(Com(link, "TargetPath", BindingFlags.GetProperty)), exe), "An unrelated shortcut occupies this installation shortcut name.");
                Com(link, "TargetPath", BindingFlags.SetProperty, exe); Com(link, "WorkingDirectory", BindingFlags.SetProperty, target); Com(link, "Save", BindingFlags.InvokeMethod);
                result.Add(new Dictionary<string, object> { { "path", lnk }, { "target", exe } });
            }
        }
        marker["shortcuts"] = result.ToArray();
    }
    static void Register(Registration r, Plan p) {
        // Each policy file must exist with the exact byte count and SHA-256 before any registry
        // value is written.
        foreach (var o in A(policy, "files")) { var f = D(o); var path = PayloadPath(target, f); Need(File.Exists(path) && new FileInfo(path).Length == Convert.ToInt64(f["bytes"]) && Hash(path) == S(f, "sha256"), "Installed payload verification failed: " + S(f, "path")); }
        var marker = new Dictionary<string, object> { { "schema", 1 }, { "product", Product }, { "root", target }, { "installId", p.Id }, { "runtimeVersion", RuntimeVersion }, { "installerRevision", Revision }, { "packageId", S(policy, "packageId") }, { "sourceIdentity", S(policy, "sourceIdentity") }, { "noShortcuts", noShortcuts } };
        var key = ProductKey + @"\Installations\" + p.Id;
        // The per-install keys are written before the primary key, so the marker written at the
        // end has a registration for OwnedMarker to match.
        WriteKey(key, new Dictionary<string, object> { { "InstallLocation", target }, { "InstallId", p.Id }, { "Version", RuntimeVersion }, { "InstallerRevision", Revision } });
        var uninstaller = '"' + Path.Combine(target, "Uninstall 2A Ledger.exe") + '"';
        var instKey = UninstallKey + @"\2ALedger-" + p.Id;
        WriteKey(instKey, new Dictionary<string, object> { { "DisplayName", "2A Ledger" }, { "DisplayVersion", RuntimeVersion }, { "Publisher", "SolbeTix LLC" }, { "InstallLocation", target }, { "InstallId", p.Id }, { "DisplayIcon", Path.Combine(target, "2A Ledger.exe") }, { "UninstallString", uninstaller }, { "QuietUninstallString", uninstaller + " /S" }, { "NoModify", 1 }, { "NoRepair", 1 } });
        if (p.Primary) {
            // Re-reads the primary key and compares it with what Existing read at the start, so a
            // change made by another run meanwhile aborts before overwriting.
            var current = ReadKey(ProductKey); Need(Eq(S(current, "InstallLocation"), S(r.ProductValues, "InstallLocation")) && Eq(S(current, "InstallId"), S(r.ProductValues, "InstallId")), "Another installation changed the primary registration. Preserve both folders and review that change.");
            WriteKey(ProductKey, new Dictionary<string, object> { { "InstallLocation", target }, { "InstallId", p.Id }, { "Version", RuntimeVersion }, { "InstallerRevision", Revision }, { "NoShortcuts", noShortcuts ? 1 : 0 } });
            // The unsuffixed uninstall entry is removed only when it names this folder and
            // uninstaller, since the per-install entry now replaces it.
            if (r.Owned) { var old = ReadKey(UninstallKey + @"\2ALedger"); if (Eq(S(old, "InstallLocation"), target) && Eq(S(old, "UninstallString"), uninstaller)) hive.DeleteSubKeyTree(UninstallKey + @"\2ALedger", false); }
        }
        Shortcuts(marker, p);
        // The marker is written last, after registry keys and shortcuts, as UTF-8 without a byte
        // order mark.
        File.WriteAllText(Path.Combine(target, MarkerName), json.Serialize(marker) + Environment.NewLine, new UTF8Encoding(false));
        Result("OK", "Installation complete. Existing inventories and backups were retained.", new Dictionary<string, object> { { "Target", target }, { "InstallId", p.Id } });
    }
    /// <summary>
    /// Deletes the key only when both its id and its location match this target; a missing key
    /// reads as empty and is left alone.
    /// </summary>
    static void RemoveOwnedKey(string key, string id) { var v = ReadKey(key); if (Eq(S(v, "InstallId"), id) && Eq(S(v, "InstallLocation"), target)) hive.DeleteSubKeyTree(key, false); }
    static void Unregister(Dictionary<string, object> m) {
        var id = S(m, "installId"); RemoveOwnedKey(UninstallKey + @"\2ALedger-" + id, id);
        RemoveOwnedKey(UninstallKey + @"\2ALedger", id);
        var product = ReadKey(ProductKey);
        // Clears only the listed values rather than deleting the key, because the product key also
        // holds the Installations subkeys of other copies.
        if (Eq(S(product, "InstallId"), id) && Eq(S(product, "InstallLocation"), target)) using (var k = hive.OpenSubKey(ProductKey, true)) foreach (var n in new[] { "InstallLocation", "InstallId", "Version", "InstallerRevision", "NoShortcuts" }) k.DeleteValue(n, false);
        RemoveOwnedKey(ProductKey + @"\Installations\" + id, id);
        foreach (var o in A(m, "shortcuts")) {
            var f = D(o);
            var p = S(f, "path"); var shortcutTarget = S(f, "target");
            if (File.Exists(p)) {
                var shell = Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell"); var link = Com(shell, "CreateShortcut", BindingFlags.InvokeMethod, p);
                // A recorded shortcut is deleted only if it still points at the target recorded
                // for it.
                if (Eq(Convert.ToString(Com(link, "TargetPath", BindingFlags.GetProperty)), shortcutTarget)) File.Delete(p);
            }
        }
        File.Delete(Path.Combine(target, MarkerName));
        Result("OK", "Owned registration removed. Data and all other installations were preserved.", new Dictionary<string, object>());
    }

    static int Main(string[] args) {
        try {
            var a = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // -Separate and -NoShortcuts stand alone; the other four options take the next
            // argument, and a repeated option makes Add throw, which ends in the error path.
            for (var i = 0; i < args.Length; i++) { if (args[i] == "-Separate") separate = true; else if (args[i] == "-NoShortcuts") noShortcuts = true; else { Need(i + 1 < args.Length, "Missing policy argument."); var key = args[i++]; Need(key == "-Operation" || key == "-Target" || key == "-PolicyPath" || key == "-Output", "Unknown policy argument."); a.Add(key, args[i]); } }
            // A missing required option throws a KeyNotFoundException and leads to the error path;
            // if -Output is the missing one, no result file is written.
            output = a["-Output"]; operation = a["-Operation"]; policy = ReadJson(a["-PolicyPath"]);
            // The policy must name the same schema, product, runtime version and revision as the
            // compiled constants.
            Need(S(policy, "schema") == "1" && S(policy, "product") == Product && S(policy, "runtimeVersion") == RuntimeVersion && S(policy, "revision") == Revision, "Unsupported immutable installer policy.");
            target = Canonical(a["-Target"]); hive = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
            // The earlier registration is read for every operation, including uninstall.
            var existing = Existing();
            if (operation == "Inspect") {
                // Inspect never fails on the target: a check failure only leaves DefaultOwned at
                // 0.
                var knownDefault = false; try { SafeTarget(target); SafeLayout(target); knownDefault = KnownRuntime(target); } catch { }
                Result("OK", existing.Reason, new Dictionary<string, object> { { "ExistingLocation", existing.Root }, { "ExistingOwned", existing.Owned ? 1 : 0 }, { "DefaultOwned", knownDefault ? 1 : 0 } });
            } else if (operation == "Validate" || operation == "Register") {
                // Narrower than SafeTarget: removable drives pass there but are refused for
                // Validate and Register.
                Need(new DriveInfo(Path.GetPathRoot(target)).DriveType == DriveType.Fixed, "Install 2A Ledger on a fixed local drive. Removable and network targets are not supported. You may run the installer from a USB drive.");
                var plan = TargetPlan(existing); Closed();
                if (operation == "Register") Register(existing, plan); else Result("OK", "This location is ready. Existing Data and backups will be preserved.", new Dictionary<string, object> { { "Target", target }, { "InstallId", plan.Id } });
            } else if (operation == "ValidateUninstall" || operation == "Unregister") {
                // Uninstall operations require a verified marker in the target folder and a closed
                // executable.
                SafeTarget(target); SafeLayout(target); var marker = OwnedMarker(target); Need(marker != null, "This uninstaller cannot establish ownership. No files were removed."); Closed();
                if (operation == "ValidateUninstall") {
                    // Never remove a changed/user-modified managed file.
                    foreach (var o in A(policy, "files")) {
                        var f = D(o); var path = PayloadPath(target, f);
                        // Missing payload files are skipped, but any file that is present must
                        // still match its policy hash.
                        if (File.Exists(path)) Need(Hash(path) == S(f, "sha256"), "Program ownership verification failed: " + S(f, "path") + ". No files were removed.");
                    }
                    Result("OK", "Remove only owned program files. Data, backups and other installations remain.", new Dictionary<string, object>());
                } else Unregister(marker);
            } else throw new Exception("Unknown policy operation.");
            return 0;
        } catch (Exception ex) {
            var reason = ex.Message;
            try {
                // The log folder goes through SafeTarget too; if logging fails, the catch below
                // keeps the original message without a diagnostics path.
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"2A Ledger\Installer Logs"); SafeTarget(dir); Directory.CreateDirectory(dir);
                // A UTC timestamp plus a random GUID keeps names distinct, and CreateNew fails
                // rather than overwrite an existing log.
                var path = Path.Combine(dir, "Installer-" + Revision + "-" + DateTime.UtcNow.ToString("yyyyMMddTHHmmssfffZ") + "-" + Guid.NewGuid().ToString("N") + ".txt");
                using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read)) using (var w = new StreamWriter(stream, new UTF8Encoding(false))) { w.WriteLine("2A Ledger installer " + Revision); w.WriteLine("UTC: " + DateTime.UtcNow.ToString("o")); w.WriteLine("Operation: " + (operation ?? "Unknown")); w.WriteLine("Target: " + (target ?? "Not validated")); w.WriteLine("Exit: 24"); w.WriteLine(reason); }
                reason += " Diagnostics: " + path;
            } catch { }
            // The result file is written only when -Output was parsed; errors while writing it are
            // ignored so the exit code still returns.
            try { if (output != null) Result("ERROR", reason, new Dictionary<string, object> { { "Operation", operation ?? "Unknown" } }); } catch { }
            // Exit code 24 matches the "Exit: 24" line in the log; success returns 0.
            Console.Error.WriteLine("2A Ledger installer: " + reason); return 24;
        } finally { if (hive != null) hive.Dispose(); }
    }
}
