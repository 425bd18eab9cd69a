/*
 * Injects synthetic keystrokes through user32 SendInput: a four-event paste chord, and a Caps Lock
 * press and release. Both are built from one keyboard-event helper.
 */
using System;
using System.Runtime.InteropServices;

internal static class PasteKey
{
    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, Input[] inputs, int size);

    internal static Input[] Sequence()
    { return new[] { Key(0x11, false), Key(0x56, false), Key(0x56, true), Key(0x11, true) }; }

    static Input Key(ushort key, bool up)
    {
        return new Input { Type = 1, Data = new InputUnion { Keyboard =
            new KeyboardInput { Key = key, Flags = up ? 2U : 0U } } };
    }
    internal static void Send()
    {
        // SendInput returns how many events it inserted. If fewer than four went in, the two
        // releases are sent so no key is left held, and the caller gets an exception.
        Input[] sequence = Sequence(); int sent = (int)SendInput(
            (uint)sequence.Length, sequence, Marshal.SizeOf(typeof(Input)));
        if (sent != sequence.Length)
        {
            SendInput(2, new[] { Key(0x56, true), Key(0x11, true) }, Marshal.SizeOf(typeof(Input)));
            throw new InvalidOperationException("대상 앱이 키 입력을 받지 못했습니다.");
        }
    }
    internal static void ToggleCaps()
    {
        Input[] pair = { Key(0x14, false), Key(0x14, true) };
        // If the pair did not both go through, a lone release follows so the key does not stay
        // down.
        if (SendInput(2, pair, Marshal.SizeOf(typeof(Input))) != 2)
            SendInput(1, new[] { Key(0x14, true) }, Marshal.SizeOf(typeof(Input)));
    }
    internal struct KeyboardInput { internal ushort Key, Scan; internal uint Flags, Time; internal UIntPtr Extra; }
    /// <summary>
    /// Only the keyboard member is declared. The explicit size pads the union, and the byte count
    /// given to SendInput comes from Marshal.SizeOf of Input.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 32)]
    internal struct InputUnion { [FieldOffset(0)] internal KeyboardInput Keyboard; }
    internal struct Input { internal uint Type; internal InputUnion Data; }
}
