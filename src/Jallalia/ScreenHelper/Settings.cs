/*
 * Holds the capture settings and moves them to and from settings.json in a given folder using
 * JavaScriptSerializer. Load never returns null: a missing file, or one that fails with an I/O,
 * argument or invalid-operation error, yields defaults, and each field is then checked and
 * repaired. Save writes through a temporary file, so the real file is swapped in whole.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace Jallalia.ScreenHelper
{
    /// <summary>
    /// N0 formats sizes with the current culture's group separator, so under an English culture HD
    /// shows as 1,280 × 720.
    /// </summary>
    public sealed class Preset { public string Name { get; set; } public int Width { get; set; } public int Height { get; set; } public override string ToString() { return string.Format("{0}  ·  {1:N0} × {2:N0}", Name, Width, Height); } }
    public sealed class Settings
    {
        public Rectangle Area { get; set; }
        public string Folder { get; set; }
        public int Fps { get; set; }
        public bool Cursor { get; set; }
        public List<Preset> Presets { get; set; }

        public static Settings Load(string dir)
        {
            Settings result = null;
            string path = Path.Combine(dir, "settings.json");
            try
            {
                if (File.Exists(path))
                    result = new JavaScriptSerializer().Deserialize<Settings>(File.ReadAllText(path));
            }
            catch (IOException) { }
            catch (ArgumentException) { }
            catch (InvalidOperationException) { }
            if (result == null) result = new Settings();
            // An area that Capture.OnDisplay rejects is replaced by a 960 × 540 area at (160,
            // 160), passed through Capture.Fit against the primary screen's bounds.
            if (!Capture.OnDisplay(result.Area)) result.Area = Capture.Fit(new Rectangle(160, 160, 960, 540), System.Windows.Forms.Screen.PrimaryScreen.Bounds);
            if (string.IsNullOrWhiteSpace(result.Folder))
            {
                string videos = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
                string folder = Path.Combine(videos, Program.PreviousTitle);
                // If the folder named like Program.PreviousTitle already exists under My Videos,
                // it is kept. Otherwise the one named like Program.Title is used.
                result.Folder = Directory.Exists(folder) ? folder : Path.Combine(videos, Program.Title);
            }
            // Any other rate, such as 60 or a missing 0, falls back to 30.
            if (result.Fps != 15 && result.Fps != 30) result.Fps = 30;
            if (result.Presets == null)
                result.Presets = new List<Preset> {
                    new Preset { Name = "HD", Width = 1280, Height = 720 },
                    new Preset { Name = "FHD", Width = 1920, Height = 1080 },
                    new Preset { Name = "정사각형", Width = 720, Height = 720 },
                };
            else result.Presets = result.Presets.Where(p => p != null && !string.IsNullOrWhiteSpace(p.Name)
                && p.Width >= 16 && p.Height >= 16).ToList();
            return result;
        }

        public void Save(string dir)
        {
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "settings.json"), temp = path + ".new";
            // Area is written as a plain object of four numbers rather than as the Rectangle
            // itself.
            var stored = new { Area = new { Area.X, Area.Y, Area.Width, Area.Height }, Folder, Fps, Cursor, Presets };
            try
            {
                File.WriteAllText(temp, new JavaScriptSerializer().Serialize(stored), Encoding.UTF8);
                // The temp file either replaces the existing file or is renamed into place. If
                // either step fails, the finally removes the temp file, and the exception still
                // reaches the caller.
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }
}
