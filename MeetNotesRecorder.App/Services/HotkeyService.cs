/*
 * Registers one system-wide key combination against a zero-size window that is created on first
 * use. HotkeyPressed is raised when Windows sends WM_HOTKEY for that registration. Register
 * replaces any earlier combination, while Disable and Dispose release it. The static helpers turn
 * a modifier mask and a virtual-key code into text for logs and display.
 */
using System.Runtime.InteropServices;
using System.Windows.Interop;
using MeetNotesRecorder.Core.Models;
using MeetNotesRecorder.Core.Services;

namespace MeetNotesRecorder.App.Services;

/// <summary>Registers a global hotkey using the Windows API.</summary>
public class HotkeyService : IDisposable
{
    /// <summary>
    /// A single fixed id is shared by Register, Disable and WndProc, so each new registration first
    /// frees the previous one.
    /// </summary>
    private const int HOTKEY_ID = 9001;
    private const int WM_HOTKEY = 0x0312;
    private const int MOD_ALT = 0x0001;
    private const int MOD_CONTROL = 0x0002;
    private const int MOD_SHIFT = 0x0004;
    private const int MOD_WIN = 0x0008;
    private const int MOD_NOREPEAT = 0x4000;
    private const int AllowedModifierMask = MOD_CONTROL | MOD_ALT | MOD_SHIFT | MOD_WIN;

    private readonly IAppLogger _logger;
    private HwndSource? _hwndSource;
    private bool _registered;
    /// <summary>
    /// These hold the last successfully registered combination and are used only for log text. They
    /// start at Ctrl+Alt plus the default key.
    /// </summary>
    private int _currentModifiers = MOD_CONTROL | MOD_ALT;
    private int _currentVirtualKey = Settings.DefaultHotkeyVirtualKey;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    public event Action? HotkeyPressed;

    public HotkeyService(IAppLogger logger)
    {
        _logger = logger;
    }

    public bool Register(int modifiers, int virtualKey)
    {
        EnsureHandle();
        if (_hwndSource is null)
        {
            _logger.Error("Failed to initialize hotkey handle.");
            return false;
        }

        // The old combination is released first. If the new registration then fails, no hotkey
        // remains active, yet these fields still name the old combination.
        if (_registered)
        {
            UnregisterHotKey(_hwndSource.Handle, HOTKEY_ID);
            _registered = false;
        }

        var normalizedModifiers = NormalizeModifiers(modifiers);
        // A key of zero falls back to the default key. MOD_NOREPEAT stops a held key's auto-repeat
        // from firing the hotkey again and again.
        var normalizedKey = virtualKey == 0 ? Settings.DefaultHotkeyVirtualKey : virtualKey;
        var registerModifiers = normalizedModifiers | MOD_NOREPEAT;
        _registered = RegisterHotKey(_hwndSource.Handle, HOTKEY_ID, (uint)registerModifiers, (uint)normalizedKey);

        if (_registered)
        {
            _currentModifiers = normalizedModifiers;
            _currentVirtualKey = normalizedKey;
            _logger.Info($"Global hotkey {FormatHotkey(_currentModifiers, _currentVirtualKey)} registered");
            return true;
        }

        _logger.Error($"Failed to register global hotkey {FormatHotkey(normalizedModifiers, normalizedKey)}. It may be in use by another application.");
        return false;
    }

    public bool RegisterDefault() => Register(MOD_CONTROL | MOD_ALT, Settings.DefaultHotkeyVirtualKey);

    public void Disable()
    {
        if (_hwndSource != null && _registered)
        {
            UnregisterHotKey(_hwndSource.Handle, HOTKEY_ID);
            _registered = false;
            _logger.Info("Global hotkey disabled");
        }
        else
        {
            _logger.Info("Global hotkey already disabled");
        }
    }

    private void EnsureHandle()
    {
        // The window and its hook are created once and reused across every Register and Disable
        // call.
        if (_hwndSource != null) return;

        // Small dummy window just for hotkey messages
        var parameters = new HwndSourceParameters("MeetNotesRecorderHotkey")
        {
            Width = 0,
            Height = 0,
            WindowStyle = 0
        };

        _hwndSource = new HwndSource(parameters);
        _hwndSource.AddHook(WndProc);
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // WM_HOTKEY carries the registration id in wParam. Other messages and other ids pass
        // through unhandled.
        if (msg == WM_HOTKEY && wParam.ToInt32() == HOTKEY_ID)
        {
            _logger.Info($"Hotkey {FormatHotkey(_currentModifiers, _currentVirtualKey)} pressed");
            HotkeyPressed?.Invoke();
            handled = true;
        }
        return IntPtr.Zero;
    }

    public static string FormatHotkey(int modifiers, int virtualKey) =>
        string.Join("+", FormatHotkeyParts(modifiers, virtualKey));

    public static IReadOnlyList<string> FormatHotkeyParts(int modifiers, int virtualKey)
    {
        var parts = new List<string>();
        // Parts are ordered Ctrl, Alt, Shift, Win, then the key. For example, modifiers 0x0003
        // with key 0x41 yield "Ctrl+Alt+A".
        if ((modifiers & MOD_CONTROL) != 0) parts.Add("Ctrl");
        if ((modifiers & MOD_ALT) != 0) parts.Add("Alt");
        if ((modifiers & MOD_SHIFT) != 0) parts.Add("Shift");
        if ((modifiers & MOD_WIN) != 0) parts.Add("Win");

        var keyName = ((System.Windows.Forms.Keys)virtualKey).ToString();
        if (string.IsNullOrWhiteSpace(keyName))
            keyName = $"VK_{virtualKey:X2}";
        parts.Add(keyName.ToUpperInvariant());
        return parts;
    }

    private static int NormalizeModifiers(int modifiers)
    {
        // Bits outside the four modifiers, such as MOD_NOREPEAT, are stripped. An empty result
        // becomes Ctrl+Alt, so 0x4000 alone registers as Ctrl+Alt.
        var filtered = modifiers & AllowedModifierMask;
        return filtered == 0 ? (MOD_CONTROL | MOD_ALT) : filtered;
    }

    public void Dispose()
    {
        // The hotkey is unregistered before the window is destroyed, since the registration is
        // tied to that window's handle.
        Disable();
        _hwndSource?.Dispose();
        _hwndSource = null;
    }
}
