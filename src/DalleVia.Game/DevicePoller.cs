using DalleVia.Core;
using Raylib_cs;

namespace DalleVia.Game;

/// <summary>
/// Keyboard and pad readings handed to <see cref="InputRouter"/>.
/// <b>The keyboard is read even with a pad connected</b>: both together.
/// Sticks are digital: 0.5 to press, 0.35 to release.
/// </summary>
internal sealed class DevicePoller
{
    /// <summary>
    /// Drops value 0 and keeps one member per numeric value, so each physical key is polled once
    /// per frame even where the enum has aliases.
    /// </summary>
    private static readonly KeyboardKey[] Keys = [.. Enum.GetValues<KeyboardKey>()
        .Where(k => (uint)k != 0).DistinctBy(k => (int)k)];

    private static readonly (string Name, GamepadButton Pad)[] PadButtons =
    [
        ("A", GamepadButton.RightFaceDown),    ("B", GamepadButton.RightFaceRight),
        ("X", GamepadButton.RightFaceLeft),    ("Y", GamepadButton.RightFaceUp),
        ("L1", GamepadButton.LeftTrigger1),    ("R1", GamepadButton.RightTrigger1),
        ("L2", GamepadButton.LeftTrigger2),    ("R2", GamepadButton.RightTrigger2),
        ("Select", GamepadButton.MiddleLeft),  ("Start", GamepadButton.MiddleRight),
        ("L3", GamepadButton.LeftThumb),       ("R3", GamepadButton.RightThumb),
        ("DUp", GamepadButton.LeftFaceUp),     ("DDown", GamepadButton.LeftFaceDown),
        ("DLeft", GamepadButton.LeftFaceLeft), ("DRight", GamepadButton.LeftFaceRight)
    ];

    private static readonly HashSet<string> _capStick = [];

    private const float StickOn = 0.5f, StickOff = 0.35f;

    private readonly InputRouter _router;
    private readonly HashSet<string> _padDown = [];
    private bool _priming; //first read: whatever is already held is not pressed

    public DevicePoller(InputRouter router)
    {
        _router = router;
        _priming = true;
        // Priming records the pad buttons and stick directions already held at startup without
        // pressing them. Their later release reaches the router, which ignores keys it never saw
        // pressed.
        PollPad(0);
        _priming = false;
    }

    /// <summary>
    /// Marks the stick directions already held, so that
    /// <see cref="PressedPadInput"/> only reports fresh presses.
    /// </summary>
    public static void PrimePadCapture()
    {
        _capStick.Clear();
        int pad = FirstPad();
        if (pad < 0) { return; }
        foreach ((string d, _) in StickDirections(pad)) { _capStick.Add(d); } //already held: it is not pressed
    }

    private static int FirstPad()
    {
        // Only indices 0 to 3 are checked; the lowest available pad is the one read, and -1 means
        // none.
        for (int i = 0; i < 4; i++) { if (Raylib.IsGamepadAvailable(i)) { return i; } }
        return -1;
    }

    //Directions held past the capture threshold; the caller decides whether it counts as new
    private static IEnumerable<(string Name, float Axis)> StickDirections(int pad)
    {
        float x = Raylib.GetGamepadAxisMovement(pad, GamepadAxis.LeftX),
              y = Raylib.GetGamepadAxisMovement(pad, GamepadAxis.LeftY);
        if (x < -0.6f) { yield return ("SLeft", -x); }
        if (x > 0.6f) { yield return ("SRight", x); }
        if (y < -0.6f) { yield return ("SUp", -y); }
        if (y > 0.6f) { yield return ("SDown", y); }
    }

    /// <summary>The pad logical input, or null. Does not touch the audio (the caller does).</summary>
    public static string? PressedPadInput()
    {
        int pad = FirstPad();
        if (pad < 0) { return null; }
        foreach ((string name, GamepadButton button) in PadButtons)
        {
            // Buttons win over the stick, and only the first pressed button in PadButtons order is
            // reported.
            if (Raylib.IsGamepadButtonPressed(pad, button)) { return name; }
        }

        HashSet<string> directions = StickDirections(pad).Select(d => d.Name).ToHashSet();
        // Directions in _capStick that are no longer past 0.6 are forgotten here, so the next push
        // of the same direction reports again.
        _capStick.IntersectWith(directions); //only counts if the stick was released in between
        foreach (string d in directions)
        {
            if (_capStick.Add(d)) { return d; }
        }
        return null;
    }

    /// <summary>
    /// Throws when k is not in Keys, which includes value 0.
    /// </summary>
    public static string KeyName(KeyboardKey k) => Keys.First(x => x == k).ToString();

    /// <summary>
    /// One reading cycle: keyboard first, then the pad, presses and releases
    /// delivered to the router, then the router's tick.
    /// </summary>
    public void Poll(double now)
    {
        foreach (KeyboardKey k in Keys)
        {
            if (Raylib.IsKeyPressed(k)) { _router.Press(BindingDevice.Keyboard, k.ToString(), now); }
            if (Raylib.IsKeyReleased(k)) { _router.Release(BindingDevice.Keyboard, k.ToString()); }
        }

        PollPad(now);

        _router.Tick(now);
    }

    private void PollPad(double now)
    {
        int pad = FirstPad();
        if (pad < 0)
        {
            // Only gamepad holds are released; keyboard keys sharing a logical stay pressed.
            if (_padDown.Count > 0) { _padDown.Clear(); _router.ReleaseAll(BindingDevice.Gamepad); } //pad removed: lets go
            return;
        }
        foreach ((string name, GamepadButton button) in PadButtons)
        {
            Set(name, Raylib.IsGamepadButtonDown(pad, button), now);
        }

        float x = Raylib.GetGamepadAxisMovement(pad, GamepadAxis.LeftX),
              y = Raylib.GetGamepadAxisMovement(pad, GamepadAxis.LeftY);
        Stick("SLeft", x < 0 ? -x : 0, now);
        Stick("SRight", x > 0 ? x : 0, now);
        Stick("SUp", y < 0 ? -y : 0, now);
        Stick("SDown", y > 0 ? y : 0, now);
    }

    /// <summary>
    /// Hysteresis: a direction presses above 0.5 and, once down, stays down until it falls to 0.35
    /// or below, so a stick resting near 0.45 does not chatter.
    /// </summary>
    private void Stick(string name, float value, double now) => Set(name, value > (_padDown.Contains(name) ? StickOff : StickOn), now);

    private void Set(string name, bool down, double now)
    {
        if (_priming) { if (down) { _padDown.Add(name); } return; }
        if (down && _padDown.Add(name)) { _router.Press(BindingDevice.Gamepad, name, now); }
        else if (!down && _padDown.Remove(name)) { _router.Release(BindingDevice.Gamepad, name); }
    }
}
