/*
 * Runs the built InstallPolicy.exe as its own mono process, as the installer calls it: MONO_IOMAP=all,
 * HOME at a fresh folder (Mono's current-user registry and the logs live under it) and a fresh
 * working folder, where the drive-form target C:\Apps\Ledger is the folder C:/Apps/Ledger.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>
/// xUnit makes one instance per test, so each test gets its own work folder with a policy file and
/// a home folder, and Dispose deletes all of it afterwards.
/// </summary>
public class InstallPolicyTests : IDisposable {
    const string Target = @"C:\Apps\Ledger";
    /// <summary>
    /// Each payload file holds a short ASCII string, so its byte count is the string length;
    /// changing a file's content is enough to break size or hash checks.
    /// </summary>
    static readonly Dictionary<string, string> Payload = new Dictionary<string, string> { { "2A Ledger.exe", "exe" }, { "resources/app.asar", "asar" }, { "Uninstall 2A Ledger.exe", "uninstall" } };
    readonly string work = Path.Combine(Path.GetTempPath(), "install-policy-" + Guid.NewGuid().ToString("N"));
    string Home { get { return Path.Combine(work, "home"); } }
    /// <summary>
    /// Under MONO_IOMAP=all the child process sees a drive-form target as a relative path under the
    /// work folder, so C:\Apps\Ledger becomes &lt;work&gt;/C:/Apps/Ledger here.
    /// </summary>
    string Folder(string target) { return Path.Combine(work, target.Replace('\\', '/')); }
    string Marker { get { return Path.Combine(Folder(Target), "2A-Ledger-Installation.json"); } }

    sealed class Answer { internal int Exit; internal string Error; internal Dictionary<string, string> Keys; }

    public InstallPolicyTests() {
        Directory.CreateDirectory(Home);
        // Builds the policy's files array from Payload; for "2A Ledger.exe" the entry has bytes 3
        // and sha256 Hash("exe").
        var files = string.Join(",", Payload.Select(p => "{\"path\":\"" + p.Key + "\",\"bytes\":" + p.Value.Length + ",\"sha256\":\"" + Hash(p.Value) + "\"}"));
        // The knownRuntimes entry holds the hashes of the written exe and asar, so an untouched
        // payload matches it; the revision 0.5.26 is accepted, and a later test rewrites it to
        // 0.5.25 to get a refusal.
        File.WriteAllText(Path.Combine(work, "policy.json"), "{\"schema\":1,\"product\":\"2a-ledger-desktop-production-v1\",\"runtimeVersion\":\"0.5.26\",\"revision\":\"0.5.26\",\"packageId\":\"test\",\"sourceIdentity\":\"test\",\"files\":[" + files + "],\"knownRuntimes\":[{\"exeSHA256\":\"" + Hash("exe") + "\",\"asarSHA256\":\"" + Hash("asar") + "\"}]}");
    }
    public void Dispose() { Directory.Delete(work, true); }

    /// <summary>
    /// Gives lowercase hex with no dashes, 64 characters, the form the policy file carries.
    /// </summary>
    static string Hash(string text) { using (var h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant(); }
    /// <summary>
    /// Creates resources/ before writing app.asar; calling it again restores any file a test
    /// altered.
    /// </summary>
    void WritePayload(string target) { foreach (var p in Payload) { var path = Path.Combine(Folder(target), p.Key); Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path, p.Value); } }
    /// <summary>
    /// Mono keeps each current-user key as a values.xml file in a folder named from the lowercased
    /// key path with backslashes as slashes; Key returns that raw XML, or null when the key does
    /// not exist.
    /// </summary>
    string KeyFile(string name) { return Path.Combine(Home, ".mono/registry/CurrentUser", name.ToLowerInvariant().Replace('\\', '/'), "values.xml"); }
    string Key(string name) { return File.Exists(KeyFile(name)) ? File.ReadAllText(KeyFile(name)) : null; }
    // Windows stores C:\Apps\Ledger where Mono stores <working folder>/C:\Apps\Ledger; a later run
    // canonicalizes the value again, so it is put back in drive form first.
    void DriveFormMarker() { File.WriteAllText(Marker, Regex.Replace(File.ReadAllText(Marker), "\"root\":\"[^\"]*\"", "\"root\":\"C:\\\\Apps\\\\Ledger\"")); }

    /// <summary>
    /// Policy and result paths are relative and resolve against the work folder, which Call makes
    /// the child's working directory; extra switches are appended last.
    /// </summary>
    Answer Run(string operation, string target, params string[] more) { return Call(new[] { "-Operation", operation, "-Target", target, "-PolicyPath", "policy.json", "-Output", "result.ini" }.Concat(more).ToArray()); }
    Answer Call(params string[] args) {
        // Each argument is wrapped in double quotes so values with spaces, such as payload names,
        // stay one argument.
        var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InstallPolicy.exe") + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false, WorkingDirectory = work, RedirectStandardError = true };
        // HOME sends Mono's registry and the diagnostics logs into the test's home folder;
        // XDG_DATA_HOME is removed so the child does not inherit the runner's value.
        psi.EnvironmentVariables["HOME"] = Home; psi.EnvironmentVariables["MONO_IOMAP"] = "all"; psi.EnvironmentVariables.Remove("XDG_DATA_HOME");
        // The old result is deleted first, so Keys stays null when a run writes no result file.
        var result = Path.Combine(work, "result.ini"); File.Delete(result);
        using (var p = Process.Start(psi)) {
            // Standard error is read to the end before WaitForExit, so the child cannot stall on a
            // full pipe.
            var answer = new Answer { Error = p.StandardError.ReadToEnd() }; p.WaitForExit(); answer.Exit = p.ExitCode;
            // The result is UTF-16; its first line is skipped, and each other line splits at its
            // first '=', so "Reason=a=b" gives Reason with value "a=b".
            if (File.Exists(result)) answer.Keys = File.ReadAllLines(result, Encoding.Unicode).Skip(1).ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1));
            return answer;
        }
    }
    /// <summary>
    /// The captured standard error becomes the failure message when the exit code is not 0.
    /// </summary>
    static void Ok(Answer a) { Assert.True(a.Exit == 0, a.Error); Assert.Equal("OK", a.Keys["Status"]); }
    /// <summary>
    /// A refusal must exit with 24, start standard error with the prefix and reason, and name a log
    /// file that also holds the reason; when a result exists it must say ERROR. An empty reason
    /// checks only the prefix and the log.
    /// </summary>
    void Refused(Answer a, string reason) {
        Assert.Equal(24, a.Exit); Assert.StartsWith("2A Ledger installer: " + reason, a.Error);
        // Multiline lets $ end the Diagnostics line; Trim drops a trailing carriage return before
        // backslashes become slashes.
        var log = Regex.Match(a.Error, "Diagnostics: (.*)$", RegexOptions.Multiline).Groups[1].Value.Trim().Replace('\\', '/');
        Assert.Contains(reason, File.ReadAllText(log));
        if (a.Keys != null) { Assert.Equal("ERROR", a.Keys["Status"]); Assert.StartsWith(reason, a.Keys["Reason"]); }
    }

    [Fact]
    public void InspectFindsKnownRuntimeWithNoEarlierRegistration() {
        WritePayload(Target); var a = Run("Inspect", Target);
        // With only the known payload and no earlier registration, Inspect counts the default
        // folder as owned.
        Ok(a); Assert.Equal("0", a.Keys["ExistingOwned"]); Assert.Equal("1", a.Keys["DefaultOwned"]); Assert.Equal("No earlier primary registration.", a.Keys["Reason"]);
    }

    [Fact]
    public void ValidateAcceptsNewFolderAndRefusesUnrecognizedApplication() {
        // The reported target is the working folder joined with the drive-form text, and the
        // install id parses as a GUID.
        var a = Run("Validate", Target); Ok(a); Assert.Equal(work + "/" + Target, a.Keys["Target"]); Assert.True(Guid.TryParse(a.Keys["InstallId"], out _));
        // The exe's hash then matches no known runtime.
        WritePayload(Target); File.WriteAllText(Path.Combine(Folder(Target), "2A Ledger.exe"), "other");
        Refused(Run("Validate", Target), "This folder contains an unrecognized application.");
    }

    [Fact]
    public void RegisterWritesKeysAndMarkerAfterPayloadMatchesPolicy() {
        // One appended byte changes the uninstaller's size and hash, so Register refuses before
        // writing any key; rewriting the payload lets the second run succeed.
        WritePayload(Target); File.AppendAllText(Path.Combine(Folder(Target), "Uninstall 2A Ledger.exe"), "!");
        Refused(Run("Register", Target, "-NoShortcuts"), "Installed payload verification failed: Uninstall 2A Ledger.exe");
        Assert.Null(Key(@"Software\SolbeTix LLC\2A Ledger"));
        WritePayload(Target); var a = Run("Register", Target, "-NoShortcuts"); Ok(a); var id = a.Keys["InstallId"];
        Assert.Contains(id, Key(@"Software\SolbeTix LLC\2A Ledger\Installations\" + id));
        // values.xml escapes quotes as &quot;, so this finds the quoted uninstaller path followed
        // by /S.
        Assert.Contains("Uninstall 2A Ledger.exe&quot; /S", Key(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\2ALedger-" + id));
        Assert.Contains(id, Key(@"Software\SolbeTix LLC\2A Ledger"));
        Assert.Contains("\"installId\":\"" + id + "\"", File.ReadAllText(Marker));
    }

    [Fact]
    public void ValidateUninstallAcceptsOwnedFilesAndRefusesChangedOne() {
        // The marker is put back in drive form so ValidateUninstall can match its root to the
        // target.
        WritePayload(Target); Ok(Run("Register", Target, "-NoShortcuts")); DriveFormMarker();
        Ok(Run("ValidateUninstall", Target));
        File.WriteAllText(Path.Combine(Folder(Target), "resources/app.asar"), "changed");
        Refused(Run("ValidateUninstall", Target), "Program ownership verification failed: resources/app.asar.");
    }

    [Fact]
    public void UnregisterRemovesKeysAndMarkerOnly() {
        WritePayload(Target); var id = Run("Register", Target, "-NoShortcuts").Keys["InstallId"]; DriveFormMarker();
        // Unregister must remove the installation key, the uninstall entry, the id in the primary
        // key and the marker, yet leave every payload file.
        Ok(Run("Unregister", Target));
        Assert.Null(Key(@"Software\SolbeTix LLC\2A Ledger\Installations\" + id)); Assert.Null(Key(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\2ALedger-" + id));
        Assert.DoesNotContain(id, Key(@"Software\SolbeTix LLC\2A Ledger")); Assert.False(File.Exists(Marker));
        Assert.All(Payload.Keys, f => Assert.True(File.Exists(Path.Combine(Folder(Target), f))));
    }

    [Fact]
    public void ShortcutsAreCreatedRecordedAndRemoved() {
        WritePayload(Target); var id = Run("Register", Target).Keys["InstallId"];
        // With id 0123abcd-…, the first expected shortcut is "<work>/2A Ledger/2A Ledger -
        // 0123abcd.lnk".
        var links = new[] { "2A Ledger", "Uninstall 2A Ledger" }.Select(n => Path.Combine(work, "2A Ledger", n + " - " + id.Substring(0, 8) + ".lnk")).ToArray();
        Assert.All(links, l => Assert.Contains(Path.GetFileName(l), File.ReadAllText(Marker)));
        // Shortcuts are text written by WScriptShortcut.Save, so the TargetPath line can be read
        // directly.
        Assert.Contains("TargetPath=" + work + "/" + Target + "/2A Ledger.exe", File.ReadAllText(links[0]));
        DriveFormMarker(); Ok(Run("Unregister", Target)); Assert.All(links, l => Assert.False(File.Exists(l)));
    }

    [Fact]
    public void RegisterStopsAtUnrelatedShortcut() {
        WritePayload(Target); var id = Run("Register", Target).Keys["InstallId"]; DriveFormMarker();
        // Replaces the recorded shortcut with one whose TargetPath points elsewhere, which the
        // next Register reads back.
        File.WriteAllText(Path.Combine(work, "2A Ledger", "2A Ledger - " + id.Substring(0, 8) + ".lnk"), @"TargetPath=C:\Elsewhere\2A Ledger.exe");
        Refused(Run("Register", Target), "An unrelated shortcut occupies this installation shortcut name.");
    }

    [Fact]
    public void ErrorsAnswerWithExit24ResultStderrAndLog() {
        // Without -Target the run still writes a result naming the operation.
        var a = Call("-Operation", "Validate", "-PolicyPath", "policy.json", "-Output", "result.ini"); Refused(a, ""); Assert.Equal("Validate", a.Keys["Operation"]);
        // An unknown switch fails before any result file is written.
        a = Run("Validate", Target, "-Force", "yes"); Refused(a, "Unknown policy argument."); Assert.Null(a.Keys);
        // -Output is the last token, so it has no value.
        Refused(Run("Validate", Target, "-Output"), "Missing policy argument.");
        a = Run("Upgrade", Target); Refused(a, "Unknown policy operation."); Assert.Equal("Upgrade", a.Keys["Operation"]);
        // An empty target is refused with this reason.
        Refused(Run("Validate", ""), "Choose an absolute local drive folder.");
        var policy = Path.Combine(work, "policy.json"); File.WriteAllText(policy, File.ReadAllText(policy).Replace("\"revision\":\"0.5.26\"", "\"revision\":\"0.5.25\""));
        // The policy now carries revision 0.5.25 instead of 0.5.26.
        Refused(Run("Validate", Target), "Unsupported immutable installer policy.");
    }

    [Fact]
    public void TargetRulesRefuseUnsafeOrOccupiedFolders() {
        // A path with no drive is refused.
        Refused(Run("Validate", @"Apps\Ledger"), "Choose an absolute local drive folder without invalid filename characters.");
        Refused(Run("Validate", @"C:\Apps\Ledger."), "Folder components must not end in a space or period.");
        // Only an uninstaller with unrecognized content is present, so the folder holds program
        // files the policy does not account for.
        Directory.CreateDirectory(Folder(Target)); File.WriteAllText(Path.Combine(Folder(Target), "Uninstall 2A Ledger.exe"), "mine");
        Refused(Run("Validate", Target), "This folder contains unmanaged program files.");
    }

    [Fact]
    public void SeparateCopyIsExplicitBesideEarlierRegistration() {
        WritePayload(Target); Ok(Run("Register", Target, "-NoShortcuts"));
        // With a registration already present, another folder needs -Separate.
        Refused(Run("Validate", @"C:\Apps\Other"), "Choose Upgrade existing installation, or explicitly choose Install a separate copy.");
        Ok(Run("Validate", @"C:\Apps\Other", "-Separate"));
    }

    [Fact]
    public void InspectRecognizesOwnedEarlierInstall() {
        WritePayload(Target); Ok(Run("Register", Target, "-NoShortcuts")); DriveFormMarker();
        // Puts the primary key's stored location back in drive form, as DriveFormMarker does for
        // the marker, so Inspect can match it to the target.
        var primary = KeyFile(@"Software\SolbeTix LLC\2A Ledger"); File.WriteAllText(primary, File.ReadAllText(primary).Replace(work + "/" + Target, Target));
        var a = Run("Inspect", Target); Ok(a); Assert.Equal("1", a.Keys["ExistingOwned"]); Assert.StartsWith("Verified owned application", a.Keys["Reason"]);
    }
}
