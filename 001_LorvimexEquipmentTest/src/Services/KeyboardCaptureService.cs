using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Lorvimex.EquipmentTest.Services;

/// <summary>
/// Captura física do teclado por gancho de baixo nível (WH_KEYBOARD_LL), para que Print Screen,
/// Windows e Pause, que o WPF não entrega à janela, também cheguem à etapa do teclado.
/// O gancho chama de volta na thread que executou <see cref="Start"/> (a thread da interface).
/// </summary>
public sealed class KeyboardCaptureService : IDisposable
{
    private const int WhKeyboardLl = 13;
    private const int WmKeyDown = 0x0100;
    private const int WmSysKeyDown = 0x0104;

    private readonly LowLevelKeyboardProc _callback;
    private IntPtr _hook;

    public KeyboardCaptureService() => _callback = HookCallback;

    public event Action<int>? KeyDown;

    public string KeyboardType => GetKeyboardType(0) switch
    {
        4 => "Avançado 101/102 teclas",
        7 => "Japonês",
        8 => "Coreano",
        0x51 => "HID ou não identificado",
        var type => $"Tipo {type}"
    };

    public int FunctionKeyCount => GetKeyboardType(2);

    public void Start()
    {
        if (_hook != IntPtr.Zero) return;
        using var module = Process.GetCurrentProcess().MainModule;
        _hook = SetWindowsHookEx(WhKeyboardLl, _callback, GetModuleHandle(module?.ModuleName), 0);
    }

    public void Stop()
    {
        if (_hook == IntPtr.Zero) return;
        UnhookWindowsHookEx(_hook);
        _hook = IntPtr.Zero;
    }

    public void Dispose() => Stop();

    private IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
    {
        if (nCode >= 0 && (wParam == WmKeyDown || wParam == WmSysKeyDown))
            KeyDown?.Invoke(Marshal.ReadInt32(lParam));
        return CallNextHookEx(_hook, nCode, wParam, lParam);
    }

    private delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, IntPtr hMod, uint dwThreadId);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool UnhookWindowsHookEx(IntPtr hhk);

    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern int GetKeyboardType(int nTypeFlag);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string? lpModuleName);
}
