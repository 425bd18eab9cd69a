/*
 * Captures a screen rectangle into a new 32-bit bitmap through a Grab(Graphics, Rectangle, bool)
 * method that is found once by reflection in the Program assembly and reused on every Freeze.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;

internal sealed class ShotBackend
{
 readonly Action<Graphics,Rectangle,bool> grab;
 internal ShotBackend(string installedExe)
 {
  Assembly self = typeof(Jallalia.ScreenHelper.Program).Assembly;
  Type cap = self.GetType("Jallalia.ScreenHelper.Capture", true);
  MethodInfo method = cap.GetMethod("Grab", BindingFlags.Public | BindingFlags.Static, null, new[]{typeof(Graphics),typeof(Rectangle),typeof(bool)}, null);
  if (method == null) throw new MissingMethodException(cap.FullName, "Grab");
  grab = (Action<Graphics,Rectangle,bool>)Delegate.CreateDelegate(typeof(Action<Graphics,Rectangle,bool>), method);
 }

 internal Bitmap Freeze(Rectangle area)
 {
  var bitmap = new Bitmap(area.Width, area.Height, PixelFormat.Format32bppRgb);
  // On failure the half-made bitmap is disposed before rethrowing; on success the caller owns it.
  try { using (Graphics g = Graphics.FromImage(bitmap)) grab(g, area, false); return bitmap; }
  catch { bitmap.Dispose(); throw; }
 }
}
