/*
 * Adapts an App to IInputTarget by passing every property and method straight through to it, so
 * input code can drive the application through the interface alone.
 */
using DalleVia.Core;

namespace DalleVia.Game;

/// <summary>The application as an input target.</summary>
internal sealed class AppTarget(App a) : IInputTarget
{
    public App.InputContext Context => a.Context;
    public InputBindings Bindings => a.Bindings;
    public bool CapturingInput => a.CapturingInput;
    /// <summary>
    /// LastDevice is the one member written through the adapter as well as read, and the setter
    /// stores the value on the App.
    /// </summary>
    public BindingDevice LastDevice { get => a.LastDevice; set => a.LastDevice = value; }
    public bool AcceptsRepeat => a.AcceptsRepeat;
    public bool InNameEntry => a.InNameEntry;
    public string EnteredName => a.EnteredName;

    public void KeyPressed(int code, int action) => a.KeyPressed(code, action);
    public void KeyReleased(int code, int action) => a.KeyReleased(code, action);
    public void Back() => a.Back();
    public void Backspace() => a.Backspace();
    public void ConfirmName() => a.ConfirmName();
    public void TextInput(char c) => a.TextInput(c);
    public void CaptureInput(BindingDevice device, string name) => a.CaptureInput(device, name);
    public void CancelCapture() => a.CancelCapture();
}
