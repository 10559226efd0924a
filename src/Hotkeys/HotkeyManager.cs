using System.Runtime.InteropServices;
using Serilog;

namespace ControllerHelper.Hotkeys;

/// <summary>
/// Registers global hotkeys for one window with user32 and runs the matching action when that
/// window receives WM_HOTKEY. A registration that fails (the combination is taken by another
/// program, or there is no user32) is logged and leaves the program running.
/// </summary>
public sealed class HotkeyManager : IDisposable
{
    private readonly IntPtr _windowHandle;
    private readonly Dictionary<int, Action> _actions = new();
    private readonly HashSet<int> _registered = new();

    public HotkeyManager(IntPtr windowHandle)
    {
        _windowHandle = windowHandle;
    }

    /// <summary>
    /// Replaces whatever <paramref name="id"/> had. An empty binding leaves the id unbound.
    /// </summary>
    public void Register(int id, HotkeyBinding binding, Action action)
    {
        Unregister(id);
        if (binding.IsEmpty) return;
        _actions[id] = action;
        try
        {
            if (RegisterHotKey(_windowHandle, id, binding.Modifiers, binding.Key))
                _registered.Add(id);
            else
                Log.Warning("Hotkey {Binding} could not be registered (error {Error}); it may be in use by another program",
                    binding, Marshal.GetLastWin32Error());
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Hotkey {Binding} could not be registered", binding);
        }
    }

    /// <summary>Runs the action bound to <paramref name="id"/>; false when nothing is bound to it.</summary>
    public bool OnHotKeyMessage(int id)
    {
        if (!_actions.TryGetValue(id, out var action)) return false;
        action();
        return true;
    }

    public void Dispose()
    {
        foreach (var id in _actions.Keys.ToList()) Unregister(id);
    }

    private void Unregister(int id)
    {
        _actions.Remove(id);
        if (!_registered.Remove(id)) return;
        try { UnregisterHotKey(_windowHandle, id); }
        catch (Exception ex) { Log.Warning(ex, "Hotkey {Id} could not be unregistered", id); }
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
}
