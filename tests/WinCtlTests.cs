using System.Diagnostics;
using Xunit;

public class WinCtlTests
{
    [Fact]
    public void ReportsUsageMissingPortAndMissingWindow()
    {
        AssertRun("", 1, "find --port <port>");
        AssertRun("find --x 10", 1, "error: --port required");
        AssertRun("hide --port 9222", 2, "error: no window found for port 9222");
    }

    static void AssertRun(string args, int exit, string error)
    {
        var psi = new ProcessStartInfo { RedirectStandardError = true };
        using (Process p = Repo.Mono(Repo.File("winctl/bin/Debug/net48/winctl.exe"), args, psi))
        {
            string stderr = p.StandardError.ReadToEnd();
            p.WaitForExit();
            Assert.Equal(exit, p.ExitCode);
            Assert.Contains(error, stderr);
        }
    }
}
