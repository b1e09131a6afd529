using System.Diagnostics;
using System.Xml.Linq;

namespace CleanUp.Tests;

/// <summary>
/// One run's own machine for CleanUp.exe under mono: a temporary registry (MONO_REGISTRY_PATH),
/// HOME and working folder, all below Root.
/// </summary>
sealed class Machine : IDisposable
{
    static readonly string Exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src/bin",
        new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net48/CleanUp.exe"));

    public readonly string Root =
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cleanup-" + Guid.NewGuid())).FullName;

    string KeyDir => Path.Combine(Root, "reg/LocalMachine/system/currentcontrolset/control/session manager/environment");
    public string Values => Path.Combine(KeyDir, "values.xml");
    public string WorkDir => Directory.CreateDirectory(Path.Combine(Root, "wd")).FullName;
    public string Home => Path.Combine(Root, "home");
    public string[] Backups => Directory.Exists(BackupDir) ? Directory.GetFiles(BackupDir) : [];
    string BackupDir => Path.Combine(Home, ".config/Talvavan/Brew MP/CleanUp");

    public Machine(string? path = null)
    {
        if (path != null)
            SetPath(path);
    }

    /// <summary>
    /// Writes the registry file with one expandable value; an empty one as a plain string, since
    /// Mono reads an empty expandable value as absent.
    /// </summary>
    public void SetPath(string path)
    {
        Directory.CreateDirectory(KeyDir);
        new XElement("values", new XElement("value", new XAttribute("name", "Path"),
            new XAttribute("type", path.Length == 0 ? "string" : "expand"), path)).Save(Values);
    }

    /// <summary>The Path value as the registry file holds it.</summary>
    public string RegistryPath =>
        XDocument.Load(Values).Root!.Elements("value").Single(v => (string?)v.Attribute("name") == "Path").Value;

    /// <summary>Makes a folder below Root and gives it as a Path entry, with '\' separators.</summary>
    public string Folder(string relative, bool create = true)
    {
        string full = Path.Combine(Root, relative);
        if (create)
            Directory.CreateDirectory(full);
        return full.Replace('/', '\\');
    }

    public (int Code, string Output) Run(string args, string? input = null, bool asNobody = false,
                                         string? toolsets = null)
    {
        var start = new ProcessStartInfo(asNobody ? "setpriv" : "mono")
        {
            WorkingDirectory = WorkDir, RedirectStandardOutput = true, RedirectStandardInput = true,
        };
        if (asNobody)
            foreach (string a in new[] { "--reuid=65534", "--regid=65534", "--clear-groups", "mono" })
                start.ArgumentList.Add(a);
        start.ArgumentList.Add(Exe);
        foreach (string a in args.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            start.ArgumentList.Add(a);
        start.Environment["MONO_REGISTRY_PATH"] = Path.Combine(Root, "reg");
        start.Environment["HOME"] = Home;
        start.Environment["MONO_IOMAP"] = "all";
        start.Environment["LANG"] = "C.UTF-8";
        if (toolsets != null)
            start.Environment["BREWMP_TOOLSETS_ALL"] = toolsets;

        using var process = Process.Start(start)!;
        if (input != null)
            process.StandardInput.Write(input);
        process.StandardInput.Close();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    /// <summary>The new candidate Path that R and F print, or null when none is printed.</summary>
    public static string? Candidate(string output)
    {
        var lines = output.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        int i = lines.IndexOf("新的备选路径 Path:");
        return i < 0 ? null : lines[i + 2];
    }

    public void Dispose() => Directory.Delete(Root, true);
}
