/*
 * The control panel's area picker: freezes the chosen monitor and shows it in a RegionOverlay as a
 * modal dialog. A dragged rectangle closes it with OK and becomes Area in screen coordinates; Esc,
 * a right click or leaving the overlay closes it without one.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Jallalia.ScreenHelper
{
    internal sealed class RegionPicker : IDisposable
    {
        readonly Bitmap frame;
        readonly RegionOverlay overlay;

        public Rectangle Area { get; private set; }

        public RegionPicker(Rectangle bounds)
        {
            frame = new ShotBackend(Application.ExecutablePath).Freeze(bounds);
            overlay = new RegionOverlay(frame, bounds, delegate(Rectangle selected)
            {
                Area = selected;
                overlay.DialogResult = DialogResult.OK;
            });
        }

        public DialogResult ShowDialog(IWin32Window owner) { return overlay.ShowDialog(owner); }

        public void Dispose()
        {
            overlay.Dispose();
            frame.Dispose();
        }
    }
}
