/*
 * Installs a low-level keyboard hook for all desktop threads and passes each key press and release
 * to CaptureCapsState. CaptureCapsState decides whether the event is swallowed and whether an
 * action code is posted to the given window. Caps Lock becomes a modifier: its own events are
 * always swallowed unless injected, and backtick held with it forms a chord. Releasing Caps Lock
 * posts 201 after a chord and 301 when no other key was pressed. Dispose removes the hook.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

internal sealed class CaptureCapsKey : IDisposable
{
    private delegate IntPtr HookProc(int code, IntPtr message, IntPtr data);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int id, HookProc proc, IntPtr module, uint thread);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(IntPtr hook);

    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr message, IntPtr data);

    [DllImport("user32.dll")]
    private static extern bool PostMessage(IntPtr h, int msg, IntPtr w, IntPtr l);

    [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
    private static extern IntPtr GetModuleHandle(string name);

    private readonly IntPtr window;
    private readonly CaptureCapsState state = new CaptureCapsState();
    /// <summary>
    /// Kept in a field so the delegate handed to native code stays reachable while the hook is
    /// installed.
    /// </summary>
    private readonly HookProc callback;
    private IntPtr hook;

    internal CaptureCapsKey(IntPtr window)
    {
        this.window = window;
        callback = Handle;
        using (Process process = Process.GetCurrentProcess())
        using (ProcessModule module = process.MainModule)
            hook = SetWindowsHookEx(13, callback, GetModuleHandle(module.ModuleName), 0);
        if (hook == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    private IntPtr Handle(int code, IntPtr message, IntPtr data)
    {
        if (code >= 0)
        {
            long raw = message.ToInt64();
            bool press = raw == 0x100 || raw == 0x104;
            if (press || raw == 0x101 || raw == 0x105)
            {
                // vkCode sits at offset 0 of KBDLLHOOKSTRUCT and flags at offset 8.
                int key = Marshal.ReadInt32(data), flags = Marshal.ReadInt32(data, 8), action;
                // LLKHF_INJECTED: never treat software-generated keys as the user's chord.
                bool eat = state.Process(key, press, (flags & 0x10) != 0, out action);
                if (action != 0) PostMessage(window, 0x312, new IntPtr(action), IntPtr.Zero);
                // A nonzero return stops the key from reaching later hooks and applications.
                if (eat) return new IntPtr(1);
            }
        }
        return CallNextHookEx(hook, code, message, data);
    }

    public void Dispose()
    {
        if (hook != IntPtr.Zero) { UnhookWindowsHookEx(hook); hook = IntPtr.Zero; }
    }
}

internal sealed class CaptureCapsState
{
    private bool down, used, chord, backtick;

    internal bool Process(int key, bool press, bool injected, out int action)
    {
        action = 0;
        if (injected) return false;
        // Auto-repeat presses arrive while down is already true, so they reset nothing.
        if (key == 0x14)
        {
            if (press && !down) { down = true; used = false; chord = false; }
            else if (!press && down) { down = false; action = chord ? 201 : used ? 0 : 301; }
            return true;
        }
        // Tracked separately so backtick's release is still swallowed after Caps Lock is released
        // first: Caps down, backtick down, Caps up posts 201, and the backtick release is then
        // eaten.
        if (key == 0xC0 && (down || backtick))
        {
            if (press && down) { used = true; chord = true; backtick = true; }
            if (!press) backtick = false;
            return true;
        }
        if (down && press) used = true;
        return false;
    }
}
