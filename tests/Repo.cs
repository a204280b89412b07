using System;
using System.Diagnostics;
using System.IO;

static class Repo
{
    public static readonly string Root = FindRoot(AppContext.BaseDirectory);

    public static string File(string relative)
    {
        return Path.Combine(Root, relative);
    }

    // Starts a built net48 exe under Mono, as a user does.
    public static Process Mono(string exe, string args, ProcessStartInfo psi)
    {
        psi.FileName = "mono";
        psi.Arguments = "\"" + exe + "\" " + args;
        psi.UseShellExecute = false;
        return Process.Start(psi);
    }

    static string FindRoot(string dir)
    {
        while (!System.IO.File.Exists(Path.Combine(dir, "stubs", "make-setup.sh"))) dir = Path.GetDirectoryName(dir);
        return dir;
    }
}
