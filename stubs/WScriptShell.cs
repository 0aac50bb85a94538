// Stand-in for the Windows shell's WScript.Shell COM object (shortcuts only). It is compiled into
// LiveControlDesktop.exe off Windows, where CreateObject("WScript.Shell") finds it by its ProgId.
// A shortcut is kept as "Name=value" lines in its .lnk file.
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

[ProgId("WScript.Shell")]
public class WScriptShell
{
    public WScriptShortcut CreateShortcut(string path) { return new WScriptShortcut(path); }
}

public class WScriptShortcut
{
    readonly string path;
    public string TargetPath { get; set; }
    public string Arguments { get; set; }
    public string WorkingDirectory { get; set; }
    public string IconLocation { get; set; }

    public WScriptShortcut(string path)
    {
        this.path = path;
        var fields = new Dictionary<string, string>();
        if (File.Exists(path))
            foreach (string line in File.ReadAllLines(path))
            {
                int split = line.IndexOf('=');
                if (split > 0) fields[line.Substring(0, split)] = line.Substring(split + 1);
            }
        string value;
        TargetPath = fields.TryGetValue("TargetPath", out value) ? value : "";
        Arguments = fields.TryGetValue("Arguments", out value) ? value : "";
        WorkingDirectory = fields.TryGetValue("WorkingDirectory", out value) ? value : "";
        IconLocation = fields.TryGetValue("IconLocation", out value) ? value : "";
    }

    public void Save()
    {
        // A Windows desktop always exists; a new Linux account may not have one yet.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllLines(path, new[] { "TargetPath=" + TargetPath, "Arguments=" + Arguments,
            "WorkingDirectory=" + WorkingDirectory, "IconLocation=" + IconLocation });
    }
}
