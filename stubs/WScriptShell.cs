/*
 * Stand-in for Windows' WScript.Shell COM object, which Mono cannot activate. Microsoft.VisualBasic's
 * CreateObject("WScript.Shell") finds this class by its ProgId. Only the members that
 * InstallPolicy calls: CreateShortcut gives a shortcut whose Save writes a plain text file (no .lnk
 * binary format) holding TargetPath and WorkingDirectory, and whose TargetPath reads an existing
 * file's target back.
 */
using System.IO;
using System.Runtime.InteropServices;

[ProgId("WScript.Shell")]
public class WScriptShell {
    public WScriptShortcut CreateShortcut(string path) { return new WScriptShortcut(path); }
}

public class WScriptShortcut {
    readonly string path; string targetPath;
    public WScriptShortcut(string path) { this.path = path; }
    public string TargetPath {
        get {
            if (targetPath == null && File.Exists(path)) foreach (var line in File.ReadAllLines(path)) if (line.StartsWith("TargetPath=")) targetPath = line.Substring("TargetPath=".Length);
            return targetPath ?? "";
        }
        set { targetPath = value; }
    }
    public string WorkingDirectory { get; set; }
    public void Save() { File.WriteAllLines(path, new[] { "TargetPath=" + TargetPath, "WorkingDirectory=" + WorkingDirectory }); }
}
