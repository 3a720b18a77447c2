/*
 * Starts the desktop app. The console that comes with the process is hidden, and only when no
 * other process shares it, then detached; after that LockBox.App runs on an STA thread. Main
 * always returns 0 once Run returns.
 */
using System.Runtime.InteropServices;

namespace App.Startup;

internal static class StartupProgram
{
    private const int SwHide = 0;

    [STAThread]
    public static int Main(string[] args)
    {
        HideConsoleLaunchedByShell();
        new LockBox.App().Run();
        return 0;
    }

    private static void HideConsoleLaunchedByShell()
    {
        IntPtr consoleWindow = GetConsoleWindow();
        // A zero handle means the process has no console, so there is nothing to hide.
        if (consoleWindow != IntPtr.Zero && LaunchedFromNonConsoleShell())
        {
            ShowWindow(consoleWindow, SwHide);
        }

        // Runs whether or not the window was hidden, so the process never stays attached to the
        // console it was given.
        FreeConsole();
    }

    private static bool LaunchedFromNonConsoleShell()
    {
        // GetConsoleProcessList returns the total number of attached processes even when that
        // total is more than 8, so an overflowing list still gives a count other than 1.
        uint[] processIds = new uint[8];
        uint count = GetConsoleProcessList(processIds, (uint)processIds.Length);
        // A count of 1 means this process is the only one attached to the console, so the console
        // was not shared with a shell.
        return count == 1;
    }

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetConsoleWindow();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetConsoleProcessList(uint[] processList, uint processCount);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool FreeConsole();
}
