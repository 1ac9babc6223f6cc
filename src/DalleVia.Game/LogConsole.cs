using System.Runtime.InteropServices;
using Rl = Raylib_cs.Raylib;
using TraceLogLevel = Raylib_cs.TraceLogLevel;

namespace DalleVia.Game;

/// <summary>Classic Norsalor keeps its console closed. We only open one for the engine's own log lines,
/// and we open it when logging is turned on rather than at startup — nobody who has not turned logging on ever
/// sees one. When a parent console already exists (the game was started from a terminal) we attach to it instead.</summary>
internal static class LogConsole
{
    public static bool Enabled { get; private set; }

    private static bool _consoleReady, _openedConsole;

    // standard-handle / console-attachment plumbing lives here: it is diagnostics, not game I/O.
    private const uint FileTypeDisk = 1, FileTypePipe = 3;

    [DllImport("kernel32.dll")] private static extern nint GetStdHandle(int which);
    [DllImport("kernel32.dll")] private static extern uint GetFileType(nint handle);
    [DllImport("kernel32.dll")] private static extern bool SetStdHandle(int which, nint handle);
    [DllImport("kernel32.dll")] private static extern bool AttachConsole(int pid);
    [DllImport("kernel32.dll")] private static extern bool AllocConsole();
    [DllImport("kernel32.dll")] private static extern bool FreeConsole();
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint CreateFileW(string name, uint access, uint share, nint security, uint disposition, uint flags, nint template);
    // The C runtime's own stdout/stderr, so native printf output reaches the console too
    [DllImport("ucrtbase.dll")] private static extern nint __acrt_iob_func(uint index);
    [DllImport("ucrtbase.dll", CharSet = CharSet.Ansi)] private static extern nint freopen(string path, string mode, nint stream);

    /// <summary>
    /// Both a null handle and INVALID_HANDLE_VALUE (-1) mean no handle.
    /// </summary>
    private static bool Missing(nint h) => h == 0 || h == new nint(-1);

    /// <summary>Same as <see cref="SetEnabled"/>.</summary>
    public static void Configure(bool logs) => SetEnabled(logs);

    public static void SetEnabled(bool on)
    {
        Enabled = on;
        Rl.SetTraceLogLevel(on ? TraceLogLevel.Info : TraceLogLevel.None);
        // The trace level is set above on every platform, before this return.
        if (!OperatingSystem.IsWindows()) return;   // the other platforms' stdout is already attached to whatever launched us
        try
        {
            if (on) { EnsureConsole(); Console.WriteLine("[norsalor] logs on"); }
            else ReleaseConsole();
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException or IOException)
        {
            Enabled = false;       // no console API on this system — nothing more to do
        }
    }

    private static void EnsureConsole()
    {
        // Toggling logs on again while a console is ready does nothing, so handles and writers are
        // not rebuilt twice.
        if (_consoleReady) return;
        // Only a stdout redirected to a file (1) or a pipe (3) is kept as it is. Anything else,
        // such as no handle, a character device or an unknown type, counts as no usable output and
        // gets a console.
        uint t = Missing(GetStdHandle(-11)) ? 0 : GetFileType(GetStdHandle(-11));
        if (t != FileTypePipe && t != FileTypeDisk) // no stdout: started outside a terminal
        {
            // -1 attaches to the parent's console. AllocConsole runs only when there is no parent
            // console to attach to.
            if (!AttachConsole(-1)) AllocConsole();   // is the parent a terminal? no: its own console window
            // Share mode 3 lets the console be opened for reading and writing elsewhere at the
            // same time.
            nint conout = CreateFileW("CONOUT$", 0x40000000 /*GENERIC_WRITE*/, 3, 0, 3 /*OPEN_EXISTING*/, 0, 0);
            if (!Missing(conout))
            {
                SetStdHandle(-11, conout); SetStdHandle(-12, conout);
                freopen("CONOUT$", "w", __acrt_iob_func(1));    // `printf` target
                freopen("CONOUT$", "w", __acrt_iob_func(2));    // `perror` target
                _openedConsole = true;                         // FreeConsole on logs-off, not before
            }
        }
        // The writers are made again after the handles change, so a writer created earlier does
        // not keep the old handle. AutoFlush shows each line at once instead of on exit.
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
        Console.SetError(new StreamWriter(Console.OpenStandardError()) { AutoFlush = true });
        _consoleReady = true;
    }

    private static void ReleaseConsole()
    {
        // Only a console this class attached or opened itself is released.
        if (!_consoleReady || !_openedConsole) return;
        FreeConsole();
        // Zeroed handles make Missing true on the next EnsureConsole, so logs-on attaches or
        // allocates again.
        SetStdHandle(-11, 0); SetStdHandle(-12, 0);    // now invalid — reattach next time
        _consoleReady = false; _openedConsole = false;
    }

    public static void Log(string message)
    {
        if (Enabled) Console.WriteLine("[norsalor] " + message);
    }
}
