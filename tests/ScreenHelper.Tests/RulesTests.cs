/*
 * Tests rule-level helpers that need no running app. Settings must repair bad values when loading
 * and round-trip when saved. Capture.Fit and Capture.OnDisplay handle area geometry,
 * KeyWindow.DecodeAction maps hotkey ids, and CaptureCapsState tracks the Caps Lock key.
 * ShotImages crops and names files, and CloseUserApps.Protect decides which processes are spared.
 * Tests that use Screen.PrimaryScreen depend on the display the tests run on.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Jallalia.ScreenHelper.Tests
{
    public class RulesTests
    {
        [Fact]
        public void SettingsLoadRepairsBadValues()
        {
            string dir = Temp.Folder();
            // The file holds an area far off-screen, a blank folder and 60 fps. Its presets
            // include one valid entry, one with an empty name, one only 8 pixels wide, and a null.
            File.WriteAllText(Path.Combine(dir, "settings.json"), "{\"Area\":{\"X\":-5000,\"Y\":0,\"Width\":10,\"Height\":10},\"Folder\":\" \",\"Fps\":60,"
                + "\"Presets\":[{\"Name\":\"ok\",\"Width\":20,\"Height\":20},{\"Name\":\"\",\"Width\":20,\"Height\":20},{\"Name\":\"tiny\",\"Width\":8,\"Height\":20},null]}");
            Settings settings = Settings.Load(dir);
            // An area that is not on a display is replaced by a 960×540 default at (160, 160),
            // fitted to the primary screen.
            Assert.Equal(Capture.Fit(new Rectangle(160, 160, 960, 540), Screen.PrimaryScreen.Bounds), settings.Area);
            Assert.Equal(30, settings.Fps);
            Assert.False(string.IsNullOrWhiteSpace(settings.Folder));
            Assert.Equal(new[] { "ok" }, settings.Presets.Select(p => p.Name));
            File.WriteAllText(Path.Combine(dir, "settings.json"), "not json");
            // A file that cannot be parsed gives the defaults, which include three presets.
            Assert.Equal(3, Settings.Load(dir).Presets.Count);
        }

        [Fact]
        public void SettingsSaveRoundTrips()
        {
            string dir = Temp.Folder();
            Settings settings = Settings.Load(dir);
            settings.Area = new Rectangle(10, 20, 300, 200);
            settings.Fps = 15;
            settings.Save(dir);
            Settings loaded = Settings.Load(dir);
            Assert.Equal(new Rectangle(10, 20, 300, 200), loaded.Area);
            Assert.Equal(15, loaded.Fps);
        }

        [Fact]
        public void FitClampsAndSlidesIntoTheDisplay()
        {
            var display = new Rectangle(0, 0, 1920, 1080);
            // 1,900 + 400 runs past 1,920, so the area slides left to x = 1,520 and keeps its
            // size.
            Assert.Equal(new Rectangle(1520, 50, 400, 300), Capture.Fit(new Rectangle(1900, 50, 400, 300), display));
            // The width is clamped to the display's 1,920 and the height is raised to 16. The
            // negative origin moves to (0, 0).
            Assert.Equal(new Rectangle(0, 0, 1920, 16), Capture.Fit(new Rectangle(-50, -9, 4000, 2), display));
        }

        [Fact]
        public void OnDisplayNeedsSixteenPixelsInsideOneScreen()
        {
            Rectangle screen = Screen.PrimaryScreen.Bounds;
            // A 16×16 area flush with the bottom-right corner still counts as on the display.
            Assert.True(Capture.OnDisplay(new Rectangle(screen.Right - 16, screen.Bottom - 16, 16, 16)));
            // Shifted one pixel right, the area sticks out past the screen's edge.
            Assert.False(Capture.OnDisplay(new Rectangle(screen.Right - 15, screen.Top, 16, 16)));
            Assert.False(Capture.OnDisplay(new Rectangle(screen.Left, screen.Top, 15, 100)));
            // x + width would overflow int here, and the answer must still be false.
            Assert.False(Capture.OnDisplay(new Rectangle(int.MaxValue - 10, 0, 100, 100)));
        }

        [Fact]
        public void HotkeyIdsDecodeToActions()
        {
            // The ids map in order to the expected actions, for example 103 to 3 and 301 to 1.
            Assert.Equal(new[] { 102, 103, 3, 4, 6, 9, 0, 100, 1 },
                new[] { 101, 102, 103, 104, 106, 109, 100, 200, 301 }.Select(KeyWindow.DecodeAction));
        }

        [Fact]
        public void CapsLockAloneSelectsAndWithBacktickToggles()
        {
            var state = new CaptureCapsState();
            int action;
            // 0x14 is the Windows virtual-key code for Caps Lock, 0xC0 is the backtick key and
            // 0x41 is A. Process returns true when it swallows the key and sets action to what
            // should be posted.
            Assert.True(state.Process(0x14, true, false, out action));
            Assert.True(state.Process(0x14, false, false, out action));
            Assert.Equal(301, action);
            // Caps down, backtick down, Caps up: the chord posts 201 and the late backtick release is eaten.
            state.Process(0x14, true, false, out action);
            Assert.True(state.Process(0xC0, true, false, out action));
            state.Process(0x14, false, false, out action);
            Assert.Equal(201, action);
            Assert.True(state.Process(0xC0, false, false, out action));
            // Caps with another key posts nothing and lets that key through.
            state.Process(0x14, true, false, out action);
            Assert.False(state.Process(0x41, true, false, out action));
            state.Process(0x14, false, false, out action);
            // An action of 0 means nothing is posted.
            Assert.Equal(0, action);
            // Injected keys are never taken.
            Assert.False(state.Process(0x14, true, true, out action));
            // The injected Caps press was not taken, so no chord is under way and the backtick
            // passes through.
            Assert.False(state.Process(0xC0, true, false, out action));
        }

        [Fact]
        public void CropTakesTheSelectionInDesktopCoordinates()
        {
            using (var frame = new Bitmap(40, 30))
            {
                // The frame's left edge sits at desktop x = -20. The selection's x range 0–10
                // therefore maps to frame x 20–30, and y 10–15 stays the same. The red pixel at
                // (25, 12) ends up at (5, 2) in the crop.
                frame.SetPixel(25, 12, Color.Red);
                var desktop = new Rectangle(-20, 0, 40, 30);
                using (Bitmap part = ShotImages.Crop(frame, desktop, new Rectangle(0, 10, 10, 5)))
                {
                    Assert.Equal(new Size(10, 5), part.Size);
                    Assert.Equal(Color.Red.ToArgb(), part.GetPixel(5, 2).ToArgb());
                }
                // Desktop x 15–25 maps to frame x 35–45, which runs past the 40-pixel frame.
                Assert.Throws<ArgumentOutOfRangeException>(() => ShotImages.Crop(frame, desktop, new Rectangle(15, 0, 10, 5)));
            }
        }

        [Fact]
        public void SaveAddsASuffixOnANameClash()
        {
            string dir = Temp.Folder();
            var time = new DateTime(2026, 1, 2, 3, 4, 5, 6);
            using (var image = new Bitmap(4, 4))
            {
                // The name is built from the timestamp down to milliseconds, followed by the kind.
                // A second save with the same name gets _1 instead of overwriting the first file.
                string first = ShotImages.Save(image, dir, "k", time);
                string second = ShotImages.Save(image, dir, "k", time);
                Assert.Equal("2026-01-02_03-04-05-006_k.png", Path.GetFileName(first));
                Assert.Equal("2026-01-02_03-04-05-006_k_1.png", Path.GetFileName(second));
            }
            Assert.Equal(2, Directory.GetFiles(dir).Length);
        }

        static CloseUserApps.App App(int id, int parent, string name, long started, string command = "")
        {
            // Every test process is placed in this process's session, with a path under a fixed
            // folder.
            return new CloseUserApps.App { Id = id, Parent = parent, Name = name, Started = started, Command = command,
                Path = @"C:\Apps\" + name, Session = System.Diagnostics.Process.GetCurrentProcess().SessionId };
        }

        [Fact]
        public void ProtectSparesSystemSelfShellAncestorsAndChildren()
        {
            var apps = new List<CloseUserApps.App>
            {
                App(1, 0, "explorer.exe", 1), App(2, 1, "WindowsTerminal.exe", 2), App(3, 2, "cmd.exe", 3),
                App(4, 3, "codex.exe", 4), App(5, 4, "node.exe", 5), App(6, 1, "notepad.exe", 6),
                App(7, 1, "svchost.exe", 7), App(8, 1, "chrome.exe", 8, "chrome --headless"),
                App(9, 99, "cmd.exe", 20), App(10, 9, "self.exe", 10), App(11, 6, "child.exe", 11),
            };
            // 10 is the id of the process treated as the current one.
            CloseUserApps.Protect(apps, 10);
            var spared = apps.Where(a => a.Protected).Select(a => a.Id).ToArray();
            // The terminal chain above codex and its child are kept; explorer, notepad and its child are not.
            Assert.Equal(new[] { 2, 3, 4, 5, 7, 8, 10 }, spared);
            // apps[2] is id 3 and apps[4] is id 5. The reason string names the process they were
            // spared for.
            Assert.Equal("ancestor:codex.exe", apps[2].Protection);
            Assert.Equal("child:codex.exe", apps[4].Protection);
        }
    }
}
