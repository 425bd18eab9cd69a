/*
 * Runs quick action 3 through reflection on a QuickContext whose update options point at a
 * manifest on the local machine. It then checks that exactly one screenshot landed in the basket's
 * shots subfolder, with the expected Kind and with the file present on disk.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Jallalia.Windows;
using Xunit;

namespace Jallalia.ScreenHelper.Tests
{
    public class QuickContextTests
    {
        [Fact]
        public void PrimaryMonitorKeySavesAShotIntoTheBasket()
        {
            string dir = Temp.Folder();
            var options = new WindowsUpdateOptions { Title = "t", InstallDirectory = dir, ExecutableName = "ScreenHelper.exe",
                ManifestUrl = "http://127.0.0.1:9/latest.json", CurrentVersion = new Version(1, 3, 0) };
            try
            {
                using (var context = new QuickContext(dir, options, true))
                {
                    typeof(QuickContext).GetMethod("RunQuickAction", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(context, new object[] { 3 });
                    var wait = Stopwatch.StartNew();
                    // The condition groups as (under 15 s and not CanApplyNow) or under 0.5 s. So
                    // messages are pumped for at least half a second, and for up to 15 s until
                    // options.CanApplyNow reports true. Application.DoEvents lets work posted to
                    // this thread run.
                    while (wait.Elapsed.TotalSeconds < 15 && !options.CanApplyNow() || wait.Elapsed.TotalSeconds < 0.5) { Application.DoEvents(); Thread.Sleep(20); }
                }
            }
            finally { SynchronizationContext.SetSynchronizationContext(null); }
            BasketItem item = new CaptureBasket(dir).Items.Single();
            Assert.Equal("주모니터", item.Kind);
            Assert.Equal(Path.Combine(dir, "shots"), Path.GetDirectoryName(item.Path));
            Assert.True(File.Exists(item.Path));
        }
    }
}
