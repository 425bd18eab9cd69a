/*
 * Registers Alt+digit and one extra global hotkey on a hidden window and turns each WM_HOTKEY into
 * an action number for the callback; Register retries only failed keys, and Dispose releases only
 * those held.
 */
using System;
using System.Linq;
using System.Windows.Forms;

/// A message-only window receives global shortcuts while the UI is hidden.
internal sealed class KeyWindow : NativeWindow, IDisposable
{
 [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, int key);
 [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool UnregisterHotKey(IntPtr window, int id);
 static readonly int[] digits = {1,2,3,4,6,7,8,9,0};
 readonly bool[] registered = new bool[digits.Length];
 readonly Action<int> onKey;
 bool pasteRegistered;
 CaptureCapsKey caps;
 public KeyWindow(Action<int> onKey){ this.onKey=onKey; CreateHandle(new CreateParams{Caption="Jallalia.ScreenHelper.QuickKeys",
  // HWND_MESSAGE exists only on Windows; elsewhere (Mono) a hidden top-level window stands in.
  Parent=Environment.OSVersion.Platform==PlatformID.Win32NT ? new IntPtr(-3) : IntPtr.Zero}); }

 internal bool Register()
 {
  // Id is 100 plus the digit; key 0x30+digit is that digit's virtual-key code, with Alt and
  // no-repeat modifiers.
  for (int i=0;i<registered.Length;i++) if (!registered[i]) registered[i]=RegisterHotKey(Handle, 100+digits[i], 0x0001|0x4000u, 0x30+digits[i]);
  if (!pasteRegistered) pasteRegistered=RegisterHotKey(Handle, 200, 0x4000u, 0xC0);
  if (caps==null) caps=new CaptureCapsKey(Handle);
  return pasteRegistered && registered.All(key=>key);
 }

 protected override void WndProc(ref Message m)
 {
  if (m.Msg==0x0312)
  {
   int id=m.WParam.ToInt32();
   if (id==201) { PasteKey.ToggleCaps(); return; }
   onKey(DecodeAction(id)); return;
  }
  base.WndProc(ref m);
 }

 /// <summary>
 /// Traces: Alt+3 (id 103) gives 3, Alt+0 (id 100) gives 0, Alt+1 gives 102, Alt+2 gives 103, and
 /// paste key 200 gives 100.
 /// </summary>
 internal static int DecodeAction(int id)
 {
  switch (id)
  {
   case 301: return 1;
   case 200: return 100;
   case 101: return 102;
   case 102: return 103;
   default: return id-100;
  }
 }

 public void Dispose()
 {
  if (caps!=null) caps.Dispose();
  if (pasteRegistered) UnregisterHotKey(Handle, 200);
  for (int i=0;i<registered.Length;i++) if (registered[i]) UnregisterHotKey(Handle, 100+digits[i]);
  // Unregistering needs Handle, so the window is destroyed last. Mono's DestroyHandle fails for a
  // window that belongs to no control, so there the handle is only released.
  if (Environment.OSVersion.Platform==PlatformID.Win32NT) DestroyHandle(); else ReleaseHandle();
 }
}
