/*
 * Runs CleanUp.exe once per test on a fresh Machine and judges each job by exit code, printed
 * text, the registry file and the backup folder. Tests that must not write compare the values file
 * before and after and expect no backups; input passed to Run answers the Y/N prompt.
 */
using Xunit;

namespace CleanUp.Tests;

/// <summary>One test a job of CleanUp.exe, each on its own temporary machine.</summary>
public class JobTests
{
    /// <summary>
    /// A Path with no empty or matching entries, so no job finds anything to change.
    /// </summary>
    const string Clean = @"C:\Windows;\tmp\x\bin";

    /// <summary>
    /// Help, no arguments and an unknown argument all print usage and exit with 255, leaving the
    /// registry file untouched.
    /// </summary>
    [Theory]
    [InlineData("H")]
    [InlineData("")]
    [InlineData("x")]
    public void Usage_IsPrintedAndRefused(string args)
    {
        using var m = new Machine(Clean);
        string before = File.ReadAllText(m.Values);
        var (code, output) = m.Run(args);
        Assert.Equal(255, code);
        Assert.Contains("命令行选项:", output);
        Assert.Equal(before, File.ReadAllText(m.Values));
    }

    [Fact]
    public void NonAdministrator_IsRefused()
    {
        using var m = new Machine(@"C:\Windows;;\tmp\x\bin");
        string before = File.ReadAllText(m.Values);
        // setpriv runs mono as user and group 65534 with no groups, so the program lacks
        // administrator rights and must refuse before writing.
        var (code, output) = m.Run("S", asNobody: true);
        Assert.Equal(255, code);
        Assert.Equal("此操作需要管理员权限。", output.Trim());
        Assert.Equal(before, File.ReadAllText(m.Values));
        Assert.Empty(m.Backups);
    }

    [Fact]
    public void Report_PrintsAnalysisAndNeverWrites()
    {
        using var dirty = new Machine();
        string bin = dirty.Folder("btil/host/bin");
        dirty.SetPath(@"C:\Windows;" + bin);
        string before = File.ReadAllText(dirty.Values);
        var (code, output) = dirty.Run("r");
        Assert.Equal(0, code);
        // Lowercase r also reports: the current Path, the matched entry alone on its line, then
        // the candidate.
        Assert.Contains(@"C:\Windows;" + bin + Environment.NewLine, output);
        Assert.Contains(Environment.NewLine + bin + Environment.NewLine, output);
        Assert.Equal(@"%BTILDIR%\Host\bin;C:\Windows", Machine.Candidate(output));
        Assert.Equal(before, File.ReadAllText(dirty.Values));
        Assert.Empty(dirty.Backups);

        using var clean = new Machine(Clean);
        (code, output) = clean.Run("R");
        Assert.Equal(0, code);
        // A clean Path prints no candidate header, so Candidate returns null.
        Assert.Null(Machine.Candidate(output));
        Assert.Contains("不需要更改 Path。", output);
    }

    [Fact]
    public void Fix_AnsweredYes_BacksUpAndWritesNewPath()
    {
        using var m = new Machine(@"C:\Windows;;\tmp\x\bin");
        // The piped y accepts; the empty entry goes and the backup holds the old value exactly.
        var (code, output) = m.Run("F", "y\n");
        Assert.Equal(0, code);
        Assert.Contains("(Y/N)?", output);
        Assert.Equal(Clean, m.RegistryPath);
        string backup = Assert.Single(m.Backups);
        Assert.Matches(@"/Path_BrewMP_\d{8}_\d{4}\.bak$", backup);
        Assert.Equal(@"C:\Windows;;\tmp\x\bin", File.ReadAllText(backup));
    }

    [Theory]
    [InlineData("n\n")]
    [InlineData("")]
    public void Fix_NotAnsweredYes_WritesNothing(string answer)
    {
        using var m = new Machine(@"C:\Windows;;\tmp\x\bin");
        string before = File.ReadAllText(m.Values);
        // An empty answer, stdin closed without a line, counts as no just as n does.
        var (code, _) = m.Run("f", answer);
        Assert.Equal(0, code);
        Assert.Equal(before, File.ReadAllText(m.Values));
        Assert.Empty(m.Backups);
    }

    [Fact]
    public void Fix_IdenticalPaths_AsksNothing()
    {
        using var m = new Machine(Clean);
        // No input is piped, and the prompt must not appear.
        var (code, output) = m.Run("F");
        Assert.Equal(0, code);
        Assert.Contains("路径相同。不需要更改。", output);
        Assert.DoesNotContain("(Y/N)?", output);
    }

    [Fact]
    public void Silent_WritesWithoutOutputOnlyWhenPathsDiffer()
    {
        using var dirty = new Machine(@"C:\Windows;;%BREWMP_TOOLSETS_ALL%\bin");
        // Only the empty entry goes; the toolsets variable entry stays unexpanded and nothing is
        // printed.
        var (code, output) = dirty.Run("S", toolsets: "/opt/toolsets");
        Assert.Equal(0, code);
        Assert.Empty(output);
        Assert.Equal(@"C:\Windows;%BREWMP_TOOLSETS_ALL%\bin", dirty.RegistryPath);
        Assert.Equal(@"C:\Windows;;%BREWMP_TOOLSETS_ALL%\bin", File.ReadAllText(Assert.Single(dirty.Backups)));

        using var clean = new Machine(Clean);
        string before = File.ReadAllText(clean.Values);
        (code, output) = clean.Run("/s");
        Assert.Equal(0, code);
        Assert.Empty(output);
        Assert.Equal(before, File.ReadAllText(clean.Values));
        Assert.Empty(clean.Backups);
    }

    const string Manifest = "manifest 1.0.7.3.1217638.xml";

    [Fact]
    public void Repair1073_MovesManifestOverTheOldOne()
    {
        using var m = new Machine();
        string toolset = Path.Combine(m.Root, "toolsets/Toolset 1.0 Rev 7.3.1217638");
        Directory.CreateDirectory(toolset);
        File.WriteAllText(Path.Combine(toolset, "manifest.xml"), "old");
        File.WriteAllText(Path.Combine(m.WorkDir, Manifest), "new");
        // The job moves the working folder's manifest over manifest.xml in the toolset folder
        // below the toolsets variable, printing nothing.
        var (code, output) = m.Run("1073", toolsets: Path.Combine(m.Root, "toolsets"));
        Assert.Equal(0, code);
        Assert.Empty(output);
        Assert.Equal("new", File.ReadAllText(Path.Combine(toolset, "manifest.xml")));
        Assert.False(File.Exists(Path.Combine(m.WorkDir, Manifest)));
    }

    [Fact]
    public void Repair1073_WithoutToolsetFolder_KeepsFile_AndWithoutFile_PrintsUsage()
    {
        using var m = new Machine();
        File.WriteAllText(Path.Combine(m.WorkDir, Manifest), "new");
        // With no toolset folder the manifest stays put and no folder is created.
        var (code, output) = m.Run("1073", toolsets: Path.Combine(m.Root, "toolsets"));
        Assert.Equal(0, code);
        Assert.Equal("new", File.ReadAllText(Path.Combine(m.WorkDir, Manifest)));
        Assert.False(Directory.Exists(Path.Combine(m.Root, "toolsets")));

        File.Delete(Path.Combine(m.WorkDir, Manifest));
        (code, output) = m.Run("1073", toolsets: Path.Combine(m.Root, "toolsets"));
        Assert.Equal(0, code);
        Assert.Contains("命令行选项:", output);
    }

    [Theory]
    [InlineData(null, "环境变量 Path 不存在。", -3)]
    [InlineData("", "环境变量 Path 为空。", -4)]
    public void MissingOrEmptyPath_IsReportedAndNothingWritten(string? path, string message, int error)
    {
        using var m = new Machine(path);
        // A null path makes Machine write no registry file, so files are compared only when one
        // exists.
        string? before = path == null ? null : File.ReadAllText(m.Values);
        var (code, output) = m.Run("F", "y\n");
        Assert.Equal(0, code);
        Assert.Contains(message, output);
        // The error number is printed while the exit code stays 0.
        Assert.Contains("错误: " + error, output);
        Assert.Equal(before, path == null ? null : File.ReadAllText(m.Values));
        Assert.Empty(m.Backups);
    }
}
