// STAND-IN for the Windows Script Host's WScript.Shell COM object, which does not exist outside
// Windows. It is built into the program only there (see src/CylaVel.csproj) and offers what the
// program calls: CreateShortcut, and a shortcut's properties and Save. A saved shortcut is a
// small text file at the .lnk path listing those properties.
namespace CylaVel.Stubs;

internal sealed class WScriptShell
{
    public WScriptShortcut CreateShortcut(string path) => new(path);
}

internal sealed class WScriptShortcut(string path)
{
    public string TargetPath { get; set; } = "";
    public string Arguments { get; set; } = "";
    public string WorkingDirectory { get; set; } = "";
    public string IconLocation { get; set; } = "";
    public string Description { get; set; } = "";

    public void Save() => File.WriteAllText(path,
        $"TargetPath={TargetPath}\nArguments={Arguments}\nWorkingDirectory={WorkingDirectory}\nIconLocation={IconLocation}\nDescription={Description}\n");
}
