/*
 * Checks which entries R drops from Path by writing a Path to a fresh Machine and reading back the
 * candidate it prints.
 */
using Xunit;

namespace CleanUp.Tests;

/// <summary>The rules of CleanPath, read from the candidate Path that R prints.</summary>
public class CleanPathRuleTests
{
    [Fact]
    public void MatchingEntriesAndEmptyOnesAreDropped_ReplacementPutInFrontOnce()
    {
        using var m = new Machine();
        string[] path =
        [
            @"C:\Windows", m.Folder("brew/platform/system/inc"), m.Folder("brewx/platform/system/inc", false), "",
            m.Folder("btil/host/bin"), @"\tmp\x\bin", m.Folder("btil2/host/bin"), m.Folder("btil3/host/bin", false), "",
        ];
        m.SetPath(string.Join(";", path));
        var (code, output) = m.Run("R");
        Assert.Equal(0, code);
        // The replacement comes once at the front although three btil folders match; the plain
        // entries keep their order.
        Assert.Equal(@"%BTILDIR%\Host\bin;C:\Windows;\tmp\x\bin", Machine.Candidate(output));
    }

    [Fact]
    public void SecondPatternEntriesThatDoNotExist_AreDroppedWithoutReplacement()
    {
        using var m = new Machine();
        m.SetPath(@"C:\Windows;" + m.Folder("btil/host/bin", false) + @";\tmp\x\bin");
        var (code, output) = m.Run("R");
        Assert.Equal(0, code);
        // Here the only matching folder doesn't exist, so no replacement is added.
        Assert.Equal(@"C:\Windows;\tmp\x\bin", Machine.Candidate(output));
    }
}
