/*
 * Runs the console entry point through reflection, because Program.RunConsole is a non-public
 * static method that takes the argument array and a working directory. The tests check its exit
 * codes: 0 for success and 2 for refused input. Temp.Folder is shared with the other test classes
 * and gives each call a new folder under the system temp path.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace Jallalia.ScreenHelper.Tests
{
    public class ConsoleTests
    {
        static int Run(string directory, params string[] args)
        {
            MethodInfo run = typeof(Program).GetMethod("RunConsole", BindingFlags.NonPublic | BindingFlags.Static);
            return (int)run.Invoke(null, new object[] { args, directory });
        }

        [Fact]
        public void HelpPresetsAndScreenshotSucceed()
        {
            string dir = Temp.Folder();
            Assert.Equal(0, Run(dir, "--help"));
            Assert.Equal(0, Run(dir, "presets"));
            string png = Path.Combine(dir, "a.png");
            // The arguments are the output file, then x, y, width and height. The image read back
            // must be 64×48.
            Assert.Equal(0, Run(dir, "screenshot", png, "0", "0", "64", "48"));
            using (var image = System.Drawing.Image.FromFile(png)) Assert.Equal(new System.Drawing.Size(64, 48), image.Size);
            // The same name again is refused rather than overwritten.
            Assert.Equal(2, Run(dir, "screenshot", png, "0", "0", "64", "48"));
        }

        /// <summary>
        /// Each row is refused with exit code 2: a wrong extension, a missing or non-numeric size,
        /// a too-small area, a record command with too few or too many arguments, and an unknown
        /// command.
        /// </summary>
        [Theory]
        [InlineData("screenshot", "a.txt")]
        [InlineData("screenshot", "a.png", "0", "0", "64")]
        [InlineData("screenshot", "a.png", "0", "0", "6x", "48")]
        [InlineData("screenshot", "a.png", "0", "0", "8", "8")]
        [InlineData("record", "a.mp4", "0")]
        [InlineData("record", "a.mp4", "3", "0", "0", "40", "40")]
        [InlineData("shot", "a.png")]
        public void BadCommandsExitWithTwo(params string[] args)
        {
            string dir = Temp.Folder();
            Assert.Equal(2, Run(dir, args));
            // A refused command must leave no .screen-helper-* files in the current directory.
            Assert.Empty(Directory.GetFiles(Environment.CurrentDirectory, ".screen-helper-*"));
        }
    }

    static class Temp
    {
        internal static string Folder()
        {
            // The GUID in N format is 32 hex digits with no dashes, so parallel tests never share
            // a folder. The folders are not deleted afterwards.
            string path = Path.Combine(Path.GetTempPath(), "screenhelper-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
