// Stand-in for the COM object WScript.Shell, which Mono cannot activate: only what
// Program.CreateShortcut calls. Save writes the shortcut's fields as plain Name=value lines
// in place of the binary .lnk format.
using System.IO;

public class WshShell {
    public WshShortcut CreateShortcut(string path) {
        return new WshShortcut { FullName = path };
    }
}

public class WshShortcut {
    public string FullName;
    public string TargetPath, WorkingDirectory, IconLocation, Description;
    public int WindowStyle;

    public void Save() {
        File.WriteAllLines(FullName, new[] {
            "TargetPath=" + TargetPath,
            "WorkingDirectory=" + WorkingDirectory,
            "IconLocation=" + IconLocation,
            "WindowStyle=" + WindowStyle,
            "Description=" + Description
        });
    }
}
