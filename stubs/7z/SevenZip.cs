// Stand-in for the 7-Zip console (7z.exe) that the installer's payload carries: it hands its
// arguments, each quoted, to Debian's 7z (p7zip-full) and returns its exit code. A managed exe,
// since the installer writes 7z.exe without a run bit and Mono starts it as an assembly.
using System.Diagnostics;

class SevenZip
{
    static int Main(string[] args)
    {
        string line = "";
        foreach (string a in args) line += " \"" + a + "\"";
        using (Process p = Process.Start(new ProcessStartInfo("/usr/bin/7z", line.Trim()) { UseShellExecute = false }))
        {
            p.WaitForExit();
            return p.ExitCode;
        }
    }
}
