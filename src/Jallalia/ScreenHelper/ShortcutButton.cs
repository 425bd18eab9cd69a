/*
 * Draws a list-row button: a rounded badge with the key text on the left, then a bold title and a
 * smaller grey detail line, with a divider along the bottom. The constructor sets the text,
 * accessibility strings, size and click action. Mouse enter and leave flip a hover flag and
 * repaint. OnPaint draws everything itself, using user painting with double buffering. Each
 * instance owns its three fonts and frees them in Dispose.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Jallalia.ScreenHelper
{
    /// 단축키 원형 뱃지와 실제 기능 이름을 한 줄에 표시한다.
    internal sealed class ShortcutButton : Button
    {
        readonly string key, title, detail;
        readonly Font keyFont = new Font("맑은 고딕", 9F, FontStyle.Bold);
        readonly Font titleFont = new Font("맑은 고딕", 10F, FontStyle.Bold);
        readonly Font detailFont = new Font("맑은 고딕", 8.5F);
        bool hover;

        internal ShortcutButton(int digit, string title, string detail, Action<int> run, string shortcut = null)
        {
            // Without an explicit shortcut, the badge reads Alt plus the digit, so digit 3 gives
            // "Alt + 3". The digit still names the control and is passed to run on click.
            key = shortcut ?? "Alt + " + digit;
            this.title = title;
            this.detail = detail;
            Name = "Quick" + digit;
            AccessibleName = key + " · " + title;
            AccessibleDescription = detail;
            Text = key + " · " + title;
            Size = new Size(338, 64);
            Margin = new Padding(0);
            TabStop = true;
            Cursor = Cursors.Hand;
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            BackColor = Color.White;
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            // A null action leaves the row disabled. The click handler checks again, so a click
            // can never invoke a null delegate.
            Enabled = run != null;
            Click += delegate { if (run != null) run(digit); };
        }

        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // The hover tint applies only while the button is enabled, so a disabled row stays
            // white under the mouse.
            g.Clear(hover && Enabled ? Color.FromArgb(239, 248, 249) : Color.White);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Layout numbers are written for a 64-pixel-high row and scaled by height. At the
            // default 338 × 64, r is 1, the badge is 78 × 30 at (4, 17), and the text column
            // starts at 96 and is 338 − 96 − 20 = 222 wide.
            float r = Height / 64F;
            Rectangle badge = new Rectangle((int)(4 * r), (int)(17 * r), (int)(78 * r), (int)(30 * r));
            using (GraphicsPath path = PanelButton.Shape(badge, 6))
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(233, 240, 246)))
                g.FillPath(fill, path);
            TextRenderer.DrawText(g, key, keyFont, badge, Color.FromArgb(31, 78, 103),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            int textLeft = (int)(96 * r), textWidth = Width - textLeft - (int)(20 * r);
            TextRenderer.DrawText(g, title, titleFont, new Rectangle(textLeft, (int)(9 * r), textWidth, (int)(25 * r)),
                Color.FromArgb(24, 42, 64), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            TextRenderer.DrawText(g, detail, detailFont, new Rectangle(textLeft, (int)(34 * r), textWidth, (int)(22 * r)),
                Color.FromArgb(102, 118, 135), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            using (Pen line = new Pen(Color.FromArgb(233, 238, 243)))
                g.DrawLine(line, 0, Height - 1, Width, Height - 1);
            if (Focused && ShowFocusCues)
                ControlPaint.DrawFocusRectangle(g, Rectangle.Inflate(ClientRectangle, -2, -2));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                keyFont.Dispose(); titleFont.Dispose(); detailFont.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
