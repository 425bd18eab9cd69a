/*
 * Crops the chosen area from a frozen desktop image and saves it as PNG, first to a temp file that
 * is then moved to a time-stamped name, removing the temp file if no move succeeds.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;

internal static class ShotImages
{
  /// Crops an independent 32-bit bitmap from the frozen desktop image.
  internal static Bitmap Crop(Bitmap input, Rectangle desktop, Rectangle selected)
  {
    if (input.Size != desktop.Size || !desktop.Contains(selected) || selected.Width<=0 || selected.Height<=0)
      throw new ArgumentOutOfRangeException("selected");
    // Moves the selection from screen to bitmap coordinates: with the desktop at (-1920,0), a
    // selection at (-1800,100) becomes (120,100).
    selected.Offset(-desktop.X, -desktop.Y);
    return input.Clone(selected, PixelFormat.Format32bppRgb);
  }

  /// Saves PNG without overwriting, using a same-millisecond numeric suffix.
  internal static string Save(Bitmap bitmap, string folder, string kind, DateTime time)
  {
    Directory.CreateDirectory(folder);
    string stem = time.ToString("yyyy-MM-dd_HH-mm-ss-fff", CultureInfo.InvariantCulture) + "_" + kind;
    string temp = Path.Combine(folder, ".screenhelper-" + Guid.NewGuid().ToString("N") + ".tmp");
    try
    {
      using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        bitmap.Save(stream, ImageFormat.Png);
      for (int n=0; ; n++)
      {
        string name = stem + (n==0 ? "" : "_" + n.ToString(CultureInfo.InvariantCulture)) + ".png";
        string target = Path.Combine(folder, name);
        // A failed move onto an existing name tries the next suffix (stem.png, stem_1.png,
        // stem_2.png...); any other IO failure rethrows.
        try { File.Move(temp, target); return target; } catch (IOException) { if (!File.Exists(target)) throw; }
      }
    }
    finally { if (File.Exists(temp)) File.Delete(temp); }
  }
}
