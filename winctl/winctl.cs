/*
 * Finds a Chrome window by the debugging port on its command line, then hides it, shows and moves
 * it, or reports it. Main parses the command and flags and calls FindChromeHwnd. FindChromeHwnd
 * scans chrome processes in up to three passes, reading each command line through a WMI query in
 * GetCommandLine. MainWindow turns a matching process into a window handle, including a window
 * that an earlier hide left invisible. Exit code is 0 on success, 1 on usage errors, unknown
 * commands or a hidden window under find, and 2 when no window is found.
 */
using System;
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;

/// <summary>
/// Windows 本地模式窗口控制工具
/// 用法:
///   winctl.exe hide --port 9222
///   winctl.exe show --port 9222 --x 100 --y 100 --w 1280 --h 800
///   winctl.exe find --port 9222
/// 通过匹配 Chrome 进程的 --remote-debugging-port 参数定位窗口。
/// </summary>
class WinCtl
{
    [DllImport("user32.dll")]
    static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);

    [DllImport("user32.dll")]
    static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    static extern bool IsWindowVisible(IntPtr hWnd);

    [DllImport("user32.dll")]
    static extern IntPtr GetWindow(IntPtr hWnd, uint cmd);

    [DllImport("user32.dll")]
    static extern bool EnumWindows(EnumWindowsProc proc, IntPtr lParam);

    [DllImport("user32.dll")]
    static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);

    [DllImport("user32.dll")]
    static extern int GetWindowTextLength(IntPtr hWnd);

    delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    /// <summary>
    /// Used in the enumeration callback to skip owned windows, so only unowned top-level windows
    /// count as a process's main window.
    /// </summary>
    const uint GW_OWNER = 4;

    const uint SWP_NOZORDER = 0x0004;
    const uint SWP_NOACTIVATE = 0x0010;
    const uint SWP_SHOWWINDOW = 0x0040;
    const int SW_HIDE = 0;
    const int SW_SHOWNOACTIVATE = 4;
    const int SW_SHOWNA = 8;

    static int Main(string[] args)
    {
        // Requires a command plus at least one more token, so a bare command prints usage.
        if (args.Length < 2) { PrintUsage(); return 1; }

        string cmd = args[0].ToLower();
        int port = 0;
        // Defaults apply to show when the placement flags are omitted.
        int x = 100, y = 100, w = 1280, h = 800;

        // Flags may come in any order and unknown tokens are ignored. A flag with no following
        // value is skipped. A value that fails to parse leaves 0 in its variable, so "--x abc"
        // places the window at x=0.
        for (int i = 1; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--port": if (i+1 < args.Length) int.TryParse(args[++i], out port); break;
                case "--x": if (i+1 < args.Length) int.TryParse(args[++i], out x); break;
                case "--y": if (i+1 < args.Length) int.TryParse(args[++i], out y); break;
                case "--w": if (i+1 < args.Length) int.TryParse(args[++i], out w); break;
                case "--h": if (i+1 < args.Length) int.TryParse(args[++i], out h); break;
            }
        }

        if (port <= 0) { Console.Error.WriteLine("error: --port required"); return 1; }

        // The lookup runs before the command is checked, so an unknown command with no matching
        // window exits with 2, not 1.
        IntPtr hwnd = FindChromeHwnd(port);
        if (hwnd == IntPtr.Zero) { Console.Error.WriteLine("error: no window found for port " + port); return 2; }

        switch (cmd)
        {
            case "hide":
                ShowWindow(hwnd, SW_HIDE);
                Console.WriteLine("ok: hidden hwnd=" + hwnd.ToString("X"));
                return 0;

            case "show":
                // Moves, resizes and shows the window without activating it or changing its Z
                // order. SetForegroundWindow is then what brings it forward.
                SetWindowPos(hwnd, IntPtr.Zero, x, y, w, h, SWP_SHOWWINDOW | SWP_NOACTIVATE | SWP_NOZORDER);
                ShowWindow(hwnd, SW_SHOWNA);
                SetForegroundWindow(hwnd);
                Console.WriteLine("ok: shown at " + x + "," + y + " " + w + "x" + h + " hwnd=" + hwnd.ToString("X"));
                return 0;

            case "find":
                bool visible = IsWindowVisible(hwnd);
                Console.WriteLine("hwnd=" + hwnd.ToString("X") + " visible=" + visible);
                // Lets callers test visibility from the exit code alone.
                return visible ? 0 : 1;

            default:
                Console.Error.WriteLine("error: unknown command '" + cmd + "'");
                return 1;
        }
    }

    static IntPtr FindChromeHwnd(int port)
    {
        string portArg = "--remote-debugging-port=" + port;
        foreach (var p in Process.GetProcessesByName("chrome"))
        {
            // A process that exits or denies access mid-scan throws here, and the empty catch
            // moves on to the next process.
            try
            {
                var cmdLine = GetCommandLine(p);
                IntPtr hwnd;
                if (cmdLine != null && cmdLine.Contains(portArg) && (hwnd = MainWindow(p)) != IntPtr.Zero)
                    return hwnd;
            }
            catch {}
        }
        // 也尝试 http://127.0.0.1:PORT 格式
        string httpArg = ":" + port;
        // Runs only if no process carried the exact flag, and matches any ":port" substring in the
        // command line.
        foreach (var p in Process.GetProcessesByName("chrome"))
        {
            try
            {
                var cmdLine = GetCommandLine(p);
                IntPtr hwnd;
                if (cmdLine != null && cmdLine.Contains(httpArg) && (hwnd = MainWindow(p)) != IntPtr.Zero)
                    return hwnd;
            }
            catch {}
        }
        // fallback: 任意有窗口的 Chrome 进程
        foreach (var p in Process.GetProcessesByName("chrome"))
        {
            try
            {
                // This pass ignores the port and uses MainWindowHandle alone, so a window that is
                // already hidden is not found here.
                if (p.MainWindowHandle != IntPtr.Zero)
                    return p.MainWindowHandle;
            }
            catch {}
        }
        return IntPtr.Zero;
    }

    // MainWindowHandle 只认可见窗口；hide 之后按进程枚举顶层窗口找回已隐藏的主窗口
    static IntPtr MainWindow(Process p)
    {
        if (p.MainWindowHandle != IntPtr.Zero) return p.MainWindowHandle;
        IntPtr found = IntPtr.Zero;
        // The callback returns true to keep enumerating. It returns false to stop at the first
        // window that belongs to this process, has no owner and has a non-empty title.
        EnumWindows(delegate(IntPtr h, IntPtr l)
        {
            uint pid;
            GetWindowThreadProcessId(h, out pid);
            if (pid != p.Id || GetWindow(h, GW_OWNER) != IntPtr.Zero || GetWindowTextLength(h) == 0) return true;
            found = h;
            return false;
        }, IntPtr.Zero);
        return found;
    }

    static string GetCommandLine(Process proc)
    {
        try
        {
            // Returns the first non-null CommandLine for that process id. It returns null when the
            // query throws or yields no value.
            using (var searcher = new ManagementObjectSearcher(
                "SELECT CommandLine FROM Win32_Process WHERE ProcessId = " + proc.Id))
            {
                foreach (ManagementBaseObject obj in searcher.Get())
                {
                    var val = obj["CommandLine"];
                    if (val != null) return val.ToString();
                }
            }
        }
        catch {}
        return null;
    }

    /// <summary>
    /// Usage goes to standard error, matching the other error messages.
    /// </summary>
    static void PrintUsage()
    {
        Console.Error.WriteLine("winctl.exe — Chrome window control");
        Console.Error.WriteLine("  hide --port <port>              Hide window");
        Console.Error.WriteLine("  show --port <port> [--x --y --w --h]  Show & move window");
        Console.Error.WriteLine("  find --port <port>              Find window handle");
    }
}
