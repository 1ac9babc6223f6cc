using System.Runtime.InteropServices;
using Raylib_cs;

namespace DalleVia.Game;

/// <summary>The PC path: XInput rumble on the first four controllers, handled here so a machine with no vibration can never raise.</summary>
internal static class Rumble
{
    [DllImport("xinput1_4.dll", EntryPoint = "XInputSetState")]
    private static extern int SetState14(int user, ref Vibration v);

    [DllImport("xinput9_1_0.dll", EntryPoint = "XInputSetState")]
    private static extern int SetState91(int user, ref Vibration v);

    [StructLayout(LayoutKind.Sequential)]
    private struct Vibration
    {
        public ushort Left;
        public ushort Right;
    }

    /// <summary>
    /// -1 means not probed yet, 0 means no XInput library found, 1 means xinput1_4 and 2 means
    /// xinput9_1_0.
    /// </summary>
    private static int _api = -1;
    private static double _stopAt;
    private static bool _active;

    /// <summary>The XInput library in use, for the log; "not used yet" until something rumbles.</summary>
    public static string Api => _api switch { 1 => "xinput1_4", 2 => "xinput9_1_0", 0 => "none (rumble unavailable)", _ => "not used yet" };

    /// <summary>Set one controller's motors, trying the modern XInput first. Returns the XInput code (0 is success, 1167 is not connected), or -1 without XInput.</summary>
    private static int Set(int user, ushort left, ushort right)
    {
        var v = new Vibration { Left = left, Right = right };
        // Probe once, on the first call. The probing call already applies v, and the switch below
        // sets the same state again.
        if (_api == -1)
        {
            // Set to 0 before trying, so that when neither library loads, or the OS is not
            // Windows, no later call probes again.
            _api = 0;
            if (OperatingSystem.IsWindows())
                try { SetState14(user, ref v); _api = 1; }
                catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
                {
                    try { SetState91(user, ref v); _api = 2; }
                    catch (Exception e2) when (e2 is DllNotFoundException or EntryPointNotFoundException) { }
                }
        }
        return _api switch
        {
            1 => SetState14(user, ref v),
            2 => SetState91(user, ref v),
            _ => -1,
        };
    }

    private static void All(ushort left, ushort right)
    {
        // XInput user indices run 0 to 3.
        for (int i = 0; i < 4; i++) Set(i, left, right);
    }

    /// <summary>Rumble on every connected device. With the log on, each device's result is REPORTED (0 = vibrating, 1167 = no controller on it, else an unknown XInput code) so a "but it didn't vibrate" screenshot settles it.</summary>
    public static void Pulse(int percent, int milliseconds)
    {
        // Maps the percent onto the motor range using integer math, for example 50 gives 50 *
        // 65535 / 100 = 32767. The clamp keeps the result within ushort.
        var m = (ushort)(Math.Clamp(percent, 0, 100) * 65535 / 100);
        if (LogConsole.Enabled)
        {
            var results = new System.Collections.Generic.List<string>();
            for (int i = 0; i < 4; i++) results.Add($"{i}:{Set(i, m, m)}");
            LogConsole.Log($"rumble {percent}% for {milliseconds} ms ({Api}); XInput results (0 = ok, 1167 = no controller): {string.Join(" ", results)}");
        }
        else
            All(m, m);
        _active = true;
        // A new pulse replaces the end time of any pulse still running.
        _stopAt = Raylib.GetTime() + milliseconds / 1000.0;
    }

    /// <summary>Stop by clock once the time is up; call each frame.</summary>
    public static void Update()
    {
        // The stop lands on the first frame at or after _stopAt, so its timing is only as fine as
        // the frame rate.
        if (_active && Raylib.GetTime() >= _stopAt) Stop();
    }

    /// <summary>Stop now, at once.</summary>
    public static void Stop()
    {
        // Send zeros only when a pulse is active, so calling this repeatedly makes no XInput
        // calls.
        if (!_active) return;
        _active = false;
        All(0, 0);
    }
}
