namespace DalleVia.Core;

// The keys and pad buttons that drive each action.
public sealed class InputBindings
{
    // Each action has two slots. An empty name means none.
    public const int Slots = 2;
    /// <summary>
    /// Indexed by (int)BindingDevice, so only device values 0 and 1 fit.
    /// </summary>
    private readonly string[][][] _b = new string[2][][]; // [device][action][slot]

    public InputBindings()
    {
        // Changed has no subscribers yet, so construction raises no visible event.
        Reset(BindingDevice.Keyboard);
        Reset(BindingDevice.Gamepad);
    }

    public event System.Action? Changed;

    /// <summary>
    /// Sorted by underlying value. The arrays are indexed by (int)a, so GameAction values must run
    /// from 0 without gaps.
    /// </summary>
    public static readonly GameAction[] Actions = (GameAction[])System.Enum.GetValues(typeof(GameAction));

    /// <summary>
    /// Actions without a label here show their enum name.
    /// </summary>
    public static string Label(GameAction a) => a switch
    {
        GameAction.Left => "Left",
        GameAction.Right => "Right",
        GameAction.Jump => "Jump",
        GameAction.Interact => "Interact",
        GameAction.Confirm => "Confirm",
        GameAction.JumpLeft => "Jump <",
        GameAction.JumpRight => "Jump >",
        _ => a.ToString(),
    };

    // Default bindings per device and action.
    public static string[] Defaults(BindingDevice d, GameAction a) => (d, a) switch
    {
        (BindingDevice.Keyboard, GameAction.Left) => ["Left", "A"],
        (BindingDevice.Keyboard, GameAction.Right) => ["Right", "D"],
        (BindingDevice.Keyboard, GameAction.Jump) => ["Up", "W"],
        (BindingDevice.Keyboard, GameAction.Interact) => ["Down", "S"],
        (BindingDevice.Keyboard, GameAction.Confirm) => ["Enter", "Space"],
        (BindingDevice.Keyboard, GameAction.JumpLeft) => ["Q", ""],
        (BindingDevice.Keyboard, GameAction.JumpRight) => ["E", ""],
        (BindingDevice.Gamepad, GameAction.Left) => ["DLeft", "SLeft"],
        (BindingDevice.Gamepad, GameAction.Right) => ["DRight", "SRight"],
        (BindingDevice.Gamepad, GameAction.Jump) => ["A", "DUp"],
        (BindingDevice.Gamepad, GameAction.Interact) => ["X", "DDown"],
        (BindingDevice.Gamepad, GameAction.Confirm) => ["Y", ""],
        _ => ["", ""],
    };

    public void Reset(BindingDevice d)
    {
        _b[(int)d] = new string[Actions.Length][];
        // Defaults builds a new array on each call, so later Set calls never alter the defaults or
        // share arrays between devices.
        foreach (var a in Actions) _b[(int)d][(int)a] = Defaults(d, a);
        Changed?.Invoke();
    }

    public string Get(BindingDevice d, GameAction a, int slot) => _b[(int)d][(int)a][slot];

    // Assigning a key that another action is already using takes it away from that action,
    // so one key never drives two actions.
    public void Set(BindingDevice d, GameAction a, int slot, string name)
    {
        // The clearing runs before the write, so binding a key to the other slot of the same
        // action moves it rather than duplicating it.
        if (!string.IsNullOrEmpty(name))
            foreach (var b in Actions)
                for (int s = 0; s < Slots; s++)
                    if (_b[(int)d][(int)b][s] == name) _b[(int)d][(int)b][s] = "";
        // A null name is stored as "".
        _b[(int)d][(int)a][slot] = name ?? "";
        Changed?.Invoke();
    }
    public void Clear(BindingDevice d, GameAction a, int slot) => Set(d, a, slot, "");

    // Actions currently bound to `name'.
    public IEnumerable<GameAction> ActionsFor(BindingDevice d, string name)
    {
        if (string.IsNullOrEmpty(name)) yield break;
        foreach (var a in Actions)
            for (int s = 0; s < Slots; s++)
                if (_b[(int)d][(int)a][s] == name) { yield return a; break; }
    }

    // Flattened for serialisation.
    public Dictionary<string, string[]> Export(BindingDevice d) =>
        Actions.ToDictionary(a => a.ToString(), a => (string[])_b[(int)d][(int)a].Clone());
    public void Import(BindingDevice d, IDictionary<string, string[]>? data)
    {
        if (data == null) return;
        // Actions missing from data keep their bindings, and null slots or short arrays become "".
        // This does not raise Changed.
        foreach (var a in Actions)
            if (data.TryGetValue(a.ToString(), out var pair) && pair != null)
                for (int s = 0; s < Slots; s++)
                    _b[(int)d][(int)a][s] = s < pair.Length && pair[s] != null ? pair[s]! : "";
    }

    // Short labels shown on screen: digit names become digits, keypad keys get a `Num' prefix
    // and long names are cut to six characters.
    public static string Short(string? name)
    {
        if (string.IsNullOrEmpty(name)) return "-";
        // Arrow keys and the pad directions are always worth their full name in either bind slot.
        if (KeepName.Contains(name)) return name;
        int i = System.Array.IndexOf(Digits, name);
        // "One" through "Nine" map to "1" through "9".
        if (i >= 0) return (i + 1).ToString();
        // Example: "ControlLeft" becomes "ControlL" and then "CtrlL".
        var s = name.Replace("Left", "L").Replace("Right", "R").Replace("Control", "Ctrl");
        // This rebuilds s from the raw name, dropping the replacements above. For example,
        // "KpEnter" gives "NumEnter", which is cut to "NumEnt".
        if (name.StartsWith("Kp")) s = "Num" + name[2..];
        return s.Length <= 6 ? s : s[..6];
    }

    private static readonly HashSet<string> KeepName = new() { "Left", "Right", "Up", "Down", "DLeft", "DRight", "DUp", "DDown", "SLeft", "SRight", "SUp", "SDown" };

    private static readonly string[] Digits = { "One", "Two", "Three", "Four", "Five", "Six", "Seven", "Eight", "Nine" };
}
