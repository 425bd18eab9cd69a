/*
 * Describes the installed program to WindowsUpdater: where it lives, what it is called, which
 * version is running, where the update manifest is, and when an update may replace it.
 */
using System;
using System.IO;

namespace Jallalia.Windows
{
    public sealed class WindowsUpdateOptions
    {
        public string Title { get; set; }
        public string InstallDirectory { get; set; }
        public string ExecutableName { get; set; }
        public string ManifestUrl { get; set; }
        public Version CurrentVersion { get; set; }
        /// <summary>
        /// Asked before a downloaded update is applied; null means at any time.
        /// </summary>
        public Func<bool> CanApplyNow { get; set; }
        public string InstalledPath { get { return Path.Combine(InstallDirectory, ExecutableName); } }
    }
}
