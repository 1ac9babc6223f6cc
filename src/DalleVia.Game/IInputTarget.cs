using DalleVia.Core;

namespace DalleVia.Game;

/// <summary>
/// What a screen offers the shell for input: key presses, text entry for the
/// slot name and capture of a rebind press.
/// </summary>
internal interface IInputTarget
{
    App.InputContext Context { get; }

    /// <summary>The action bindings gameplay input is read through.</summary>
    InputBindings Bindings { get; }

    /// <summary>True while the screen is capturing one rebind press (its dim frame draws).</summary>
    bool CapturingInput { get; }

    /// <summary>The device of the last keyboard or gamepad press (footer wording).</summary>
    BindingDevice LastDevice { get; set; }

    /// <summary>True where a held key repeats as further presses (the name entry only).</summary>
    bool AcceptsRepeat { get; }

    /// <summary>True while this screen is typing the slot name.</summary>
    bool InNameEntry { get; }

    /// <summary>The name being typed, for the frame capture.</summary>
    string EnteredName { get; }

    /// <summary>
    /// InputRouter calls KeyPressed once when the first holder of a logical presses it and again on
    /// each repeat. It calls KeyReleased only when the last holder lets go.
    /// </summary>
    void KeyPressed(int code, int action);
    void KeyReleased(int code, int action);
    void Back();
    void Backspace();
    void ConfirmName();
    void TextInput(char c);
    /// <summary>
    /// Keyboard Escape, F11 and Backspace, and pad Start, are never passed here.
    /// </summary>
    void CaptureInput(BindingDevice device, string name);
    void CancelCapture();
}
