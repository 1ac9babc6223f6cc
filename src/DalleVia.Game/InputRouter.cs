using System.Collections.Generic;
using System.Linq;
using DalleVia.Core;
using static DalleVia.Core.App;

namespace DalleVia.Game
{
    /// Turns raw key / button events into logical input. Each press is translated once;
    /// a logical is pressed by its first holder and released with its last. Releases are
    /// tracked per device and key so a shared key's Held count stays per-device balanced.
    internal sealed class InputRouter
    {
        private const double RepeatDelay = 0.40, RepeatEvery = 0.07;
        private sealed class Held
        {
            public List<Logical> Logicals = new();
            public bool Menu;
            public bool Backspace;
            public double Since;
            public double Last;
        }
        private readonly Dictionary<(BindingDevice Device, string Name), Held> _held = new();
        private readonly Dictionary<Logical, int> _count = new();
        private readonly IInputTarget _app;

        public InputRouter(IInputTarget app) { _app = app; }

        /// `now` is the same clock the handlers stamp LastInput/LastDevice with.
        public void Press(BindingDevice dev, string name, double now)
        {
            var key = (dev, name);
            if (_held.ContainsKey(key))
                return;   // OS auto-repeat — the router's own repeat is the menu cadence
            _app.LastDevice = dev;
            if (_app.CapturingInput) { Capture(dev, name); return; }
            if (dev == BindingDevice.Keyboard)
            {
                if (name == "Escape") { _app.Back(); return; }
                // Backspace is held with no logicals, so Tick can repeat it and its later Release
                // touches no counts.
                if (name == "Backspace") { _app.Backspace(); _held[key] = new Held { Backspace = true, Since = now, Last = now }; return; }
                if (name is "Enter" or "KpEnter")
                {
                    // Enter confirms a name being typed and the held key is then
                    // swallowed; anywhere else it also goes on to its bindings.
                    var wasEntry = _app.InNameEntry;
                    _app.ConfirmName();
                    // Storing the held Enter makes its OS repeats return early at the top, so a
                    // name is confirmed only once per press.
                    if (wasEntry) { _held[key] = new Held { Since = now, Last = now }; return; }
                }
            }
            else
            {
                // Pad buttons with a fixed meaning (name entry, Start, B, X) come first.
                if (PadSpecial(name)) return;
            }
            var ctx = _app.Context;
            // Logicals are fixed at press time. A binding or context change while the key is held
            // does not alter what its release lets go.
            var h = new Held { Menu = ctx == InputContext.Gameplay, Since = now, Last = now, Logicals = Translate(dev, name, ctx) };
            _held[key] = h;
            foreach (var l in h.Logicals)
            {
                _count[l] = _count.GetValueOrDefault(l) + 1;
                if (_count[l] == 1) _app.KeyPressed(l.Code, l.Action);
            }
        }

        public void Release(BindingDevice dev, string name)
        {
            if (!_held.Remove((dev, name), out var h)) return;
            foreach (var l in h.Logicals)
                if (--_count[l] <= 0) { _count.Remove(l); _app.KeyReleased(l.Code, l.Action); }
        }

        /// Releases only one device's contribution to shared logical key-up state.
        /// A gamepad disconnect must not release a keyboard key that happens to share
        /// the same canonical code, and vice versa.
        public void ReleaseAll(BindingDevice dev)
        {
            // ToList copies the keys first, because Release removes entries from _held while this
            // loops.
            foreach (var key in _held.Keys.Where(k => k.Device == dev).ToList())
                Release(dev, key.Name);
        }

        public void Tick(double now)
        {
            var inGame = _app.Context == InputContext.Gameplay;
            // The values are copied because handlers called here may press or release keys and
            // change _held mid-loop.
            foreach (var h in new List<Held>(_held.Values))
            {
                // With a 0.40 s delay and a 0.07 s cadence, a key pressed at 0.00 first repeats on
                // the first tick at or after 0.40, then about every 0.07 s.
                if (now - h.Since < RepeatDelay) continue;
                if (now - h.Last < RepeatEvery) continue;
                if (h.Backspace) { _app.Backspace(); h.Last = now; continue; }
                // Only keys pressed during gameplay repeat, and only while gameplay is still the
                // context.
                if (!h.Menu || !inGame) continue;
                // Actions 1 and 6 always repeat; 2 and 5 repeat only while the target accepts
                // repeats.
                foreach (var l in h.Logicals)
                    if (l.Action is 1 or 6
                        || (_app.AcceptsRepeat && l.Action is 2 or 5))
                    {
                        _app.KeyPressed(l.Code, l.Action);
                        h.Last = now;
                    }
            }
        }

        private void Capture(BindingDevice dev, string name)
        {
            if (dev == BindingDevice.Keyboard)
            {
                if (name == "Escape") { _app.Back(); return; }
                // F11 and Backspace cannot be captured; the press is swallowed and capture stays
                // on.
                if (name is "F11" or "Backspace") return;
                _app.CaptureInput(dev, name);
            }
            else
            {
                if (name == "Start") { _app.CancelCapture(); return; }
                _app.CaptureInput(dev, name);
            }
        }

        private bool PadSpecial(string name)
        {
            // During name entry every pad button is consumed here, and none reaches the bindings.
            if (_app.InNameEntry) { NameEntryPad(name); return true; }
            if (name == "Start" || (name == "B" && _app.Context == InputContext.Gameplay))
            { _app.Back(); return true; }
            if (name == "X" && _app.Context == InputContext.Gameplay)
            { _app.Backspace(); return true; }
            return false;
        }

        private const string NameAlphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

        /// <summary>Controller name entry. D-pad or left-stick Up/Down steps the last
        /// character through the A-Z + 0-9 wheel (an empty name starts a new one);
        /// Right adds A, Left/B erase, A or Start confirms; confirming an empty name
        /// enters the MIKI sentinel.</summary>
        private void NameEntryPad(string name)
        {
            var current = _app.EnteredName;
            switch (name)
            {
                case "DUp" or "SUp":
                case "DDown" or "SDown":
                    var step = name is "DUp" or "SUp" ? 1 : -1;
                    int index = current.Length == 0
                        ? -1
                        : NameAlphabet.IndexOf(char.ToUpperInvariant(current[^1]));
                    if (current.Length > 0) _app.Backspace();
                    // C# % keeps the sign, hence the second add and mod: stepping down from 'A'
                    // (index 0) gives (-1 % 36 + 36) % 36 = 35, which is '9'. An empty name, or a
                    // last character outside the wheel, counts as index -1, so Up gives 'A' and
                    // Down gives '8'.
                    _app.TextInput(NameAlphabet[((index + step) % NameAlphabet.Length + NameAlphabet.Length) % NameAlphabet.Length]);
                    break;
                case "DRight" or "SRight":
                    _app.TextInput('A');
                    break;
                case "DLeft" or "SLeft" or "B":
                    _app.Backspace();
                    break;
                case "Start" or "A":
                    if (current.Length == 0)
                        foreach (var c in "MIKI")
                            _app.TextInput(c);
                    _app.ConfirmName();
                    break;
            }
        }

        /// <summary>Resolves a device key to its logicals once, at press time, from
        /// the bindings and the built-in keys of the current context.</summary>
        private List<Logical> Translate(BindingDevice dev, string name, InputContext ctx)
        {
            var r = new List<Logical>();
            // Deduplicates, so a key that is both a built-in move and bound to the same action
            // adds one logical and counts once.
            void add(Logical l) { if (!r.Contains(l)) r.Add(l); }
            var acts = _app.Bindings.ActionsFor(dev, name).ToList();
            if (dev == BindingDevice.Keyboard)
            {
                // An unbound keypad or spelled-out digit becomes its digit code.
                if (acts.Count == 0 && DigitCode(name) is int dig)
                    add(new Logical(dig, dig switch { 50 => 1, 52 => 2, 54 => 5, 56 => 6, 53 => 8, _ => 0 }));
                // In gameplay the arrows, WASD and Space/Enter/KpEnter always move and fire.
                if (ctx == InputContext.Gameplay)
                    switch (name)
                    {
                        case "Left" or "A": add(Logical.Left); break;
                        case "Right" or "D": add(Logical.Right); break;
                        case "Up" or "W": add(Logical.Up); break;
                        case "Down" or "S": add(Logical.Down); break;
                        case "Enter" or "Space" or "KpEnter": add(Logical.Fire); break;
                    }
                foreach (var a in acts) add(Logical.Of(a));
            }
            else if (ctx == InputContext.Gameplay)
            {
                // In gameplay the D-pad and left stick always move and A fires.
                switch (name)
                {
                    case "DLeft" or "SLeft": add(Logical.Left); break;
                    case "DRight" or "SRight": add(Logical.Right); break;
                    case "DUp" or "SUp": add(Logical.Up); break;
                    case "DDown" or "SDown": add(Logical.Down); break;
                    case "A": add(Logical.Fire); break;
                }
                // Other actions bound to a pad button are not used in gameplay; only Confirm adds
                // Fire.
                if (acts.Contains(GameAction.Confirm)) add(Logical.Fire);
            }
            else if (ctx == InputContext.Menu && name == "A")
                add(Logical.Fire);
            else
                foreach (var a in acts) add(Logical.Of(a));
            return r;
        }

        // Keypad digits 1-9 and the spelled-out names One..Nine map to the codes of '1'..'9'.
        private static int? DigitCode(string name)
        {
            // Kp1 to Kp9 give 49 to 57. Kp0 and other names fall through to the spelled-out list,
            // where One to Nine also give 49 to 57.
            if (name.Length == 3 && name.StartsWith("Kp") && char.IsDigit(name[2]) && name[2] != '0')
                return 48 + (name[2] - '0');
            int i = System.Array.IndexOf(new[] { "One", "Two", "Three", "Four", "Five", "Six", "Seven", "Eight", "Nine" }, name);
            return i >= 0 ? 49 + i : null;
        }
    }
}
