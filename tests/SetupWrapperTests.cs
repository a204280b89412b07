using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using Xunit;

public class SetupWrapperTests
{
    // Runs the installer as a new user: a fresh HOME and TMPDIR, working in that HOME, stubs/ first on PATH.
    class SetupRun
    {
        public readonly string Home = Directory.CreateTempSubdirectory().FullName;
        public readonly string Tmp = Directory.CreateTempSubdirectory().FullName;
        public readonly Process Process;

        public SetupRun(string setupExe)
        {
            var psi = new ProcessStartInfo { WorkingDirectory = Home };
            foreach (string name in Environment.GetEnvironmentVariables().Keys)
                if (name.StartsWith("XDG_")) psi.Environment.Remove(name);
            psi.Environment["HOME"] = Home;
            psi.Environment["TMPDIR"] = Tmp;
            psi.Environment["PATH"] = Repo.File("stubs") + ":" + psi.Environment["PATH"];
            Process = Repo.Mono(setupExe, "", psi);
        }

        public string Log()
        {
            string log = Path.Combine(Tmp, "ai_setup_wrap.log");
            return File.Exists(log) ? File.ReadAllText(log) : "";
        }
    }

    static string MakeSetup()
    {
        string setup = Path.Combine(Directory.CreateTempSubdirectory().FullName, "setup.exe");
        using (Process p = Process.Start("sh", new[] { Repo.File("stubs/make-setup.sh"), setup }))
        {
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
        }
        return setup;
    }

    [Fact]
    public void InstallsConfiguresBrandsRegistersAndStartsTheClient()
    {
        var run = new SetupRun(MakeSetup());
        Assert.True(run.Process.WaitForExit(120000));
        string dir = Path.Combine(run.Home, ".local/share/Programs/ai-client");
        string exe = Path.Combine(dir, "AI获客助手.exe");
        Assert.True(File.Exists(exe));
        Assert.True(File.Exists(Path.Combine(dir, "Uninstall AI获客助手.exe")));
        Assert.Contains("\"apiBaseUrl\": \"https://", File.ReadAllText(Path.Combine(dir, "fx-server.json")));
        Assert.Contains("}/public/configS`", File.ReadAllText(Path.Combine(dir, "resources/app.asar")));
        string values = File.ReadAllText(Path.Combine(run.Home, ".mono/registry/CurrentUser/software/com.soldalin.ai-client/values.xml"));
        Assert.Contains(">" + dir + "<", values);
        using (JsonDocument state = JsonDocument.Parse(File.ReadAllText(Path.Combine(run.Home, ".config/ai-client/install-state.json"))))
            Assert.Equal(dir, state.RootElement.GetProperty("installDir").GetString());
        Assert.Contains("TargetPath=" + exe + "\n", File.ReadAllText(Path.Combine(run.Home, "Desktop/AI智能获客.lnk")));
        string[] starts = File.ReadAllLines(Path.Combine(run.Tmp, "client.log"));
        Assert.Contains(Path.Combine(dir, "resources/rcedit/rcedit.exe") + " " + exe + " --set-icon ", starts[0]);
        Assert.Contains(exe + " ", starts);
        Assert.EndsWith("app launched, done", run.Log().TrimEnd());
    }

    [Fact]
    public void ReportsBrokenPayloads()
    {
        Assert.Contains("安装数据不完整（1）", Error(Repo.File("AiSetupWrapper/bin/Debug/net48/SetupWrapper.exe")));
        byte[] setup = File.ReadAllBytes(MakeSetup());
        Assert.Contains("安装数据不完整（3）：brand.ico", Error(Altered(setup, "\"brand.ico\"", "\"brand.icx\"")));
        Assert.Contains("释放文件失败（代码", Error(Altered(setup, "7z\u00BC\u00AF\u0027\u001C", "000000")));
    }

    // The error dialog waits for a click: wait for the log's error, then end the installer.
    static string Error(string setupExe)
    {
        var run = new SetupRun(setupExe);
        for (int i = 0; i < 600 && !run.Log().Contains("ERROR:"); i++) Thread.Sleep(100);
        run.Process.Kill();
        return run.Log();
    }

    // A copy of the setup exe with the last run of `from` overwritten by `to`, of the same length.
    static string Altered(byte[] setup, string from, string to)
    {
        byte[] pattern = Encoding.Latin1.GetBytes(from);
        byte[] data = (byte[])setup.Clone();
        int at = data.AsSpan().LastIndexOf(pattern);
        Assert.True(at >= 0);
        Encoding.Latin1.GetBytes(to).CopyTo(data, at);
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "setup.exe");
        File.WriteAllBytes(path, data);
        return path;
    }
}
