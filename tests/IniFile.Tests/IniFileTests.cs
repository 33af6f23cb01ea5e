using System;
using System.IO;
using System.Linq;
using HDAppLauncherUAC;
using Xunit;

public class IniFileTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, and Dispose removes it.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "IniFileTests_" + Guid.NewGuid().ToString("N"));
    private string RPCSettings => Path.Combine(folder, "RPCSettings.ini");

    public void Dispose()
    {
        if (Directory.Exists(folder))
            Directory.Delete(folder, true);
    }

    [Fact]
    public void HelpersResultIsReadBackByTheLauncherAndRewrittenInPlace()
    {
        // Every step uses a new IniFile, so the value must round-trip through the file, not object
        // state.
        new IniFile(RPCSettings, true).Write("PerfSuccessOrFailFromUAC", "true", "General Settings");
        Assert.Equal("true", new IniFile(RPCSettings, true).Read("PerfSuccessOrFailFromUAC", "General Settings"));

        new IniFile(RPCSettings, true).Write("PerfSuccessOrFailFromUAC", "false", "General Settings");
        Assert.Equal("false", new IniFile(RPCSettings, true).Read("PerfSuccessOrFailFromUAC", "General Settings"));
        // Rewriting replaces the existing line rather than adding a second one.
        Assert.Single(File.ReadAllLines(RPCSettings), line => line.StartsWith("PerfSuccessOrFailFromUAC="));
    }

    [Fact]
    public void OneKeyUnderTwoSectionsStaysApart()
    {
        IniFile ini = new IniFile(RPCSettings, true);
        ini.Write("TokenOwner", "owner-a", "OfficePC");
        ini.Write("Pipe", "ViewerVie", "General Settings");
        ini.Write("TokenOwner", "owner-b", "General Settings");
        ini.Write("CustName", "Customer", "OfficePC");

        Assert.Equal("owner-a", ini.Read("TokenOwner", "OfficePC"));
        Assert.Equal("owner-b", ini.Read("TokenOwner", "General Settings"));
        Assert.Equal("Customer", ini.Read("CustName", "OfficePC"));
        // A later write to an existing section reuses its header instead of adding another.
        Assert.Equal(2, File.ReadAllLines(RPCSettings).Count(line => line.StartsWith("[")));
    }

    [Fact]
    public void MissingFileSectionOrKeyReadsEmpty()
    {
        IniFile ini = new IniFile(RPCSettings, true);
        // The file does not exist yet, and the read still returns empty.
        Assert.Equal("", ini.Read("perfpath", "Path"));

        ini.Write("perfpath", @"C:\perf\", "Path");
        // A key in a section that does not exist reads empty.
        Assert.Equal("", ini.Read("ConnectionID", "Connection_ID"));
        // A missing key in an existing section also reads empty.
        Assert.Equal("", ini.Read("ConnectionID", "Path"));
    }
}
