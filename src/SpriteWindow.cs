using System;
using System.Drawing;
using System.Windows.Forms;

namespace CursorCat
{
    /// <summary>
    /// The borderless, topmost, click-through window that shows the cat. It never takes focus.
    /// Frames are drawn by Windows Forms over a transparency-key background.
    /// </summary>
    internal sealed class SpriteWindow : Form
    {
        internal const int GWL_EXSTYLE = -20;
        internal const int WS_EX_TRANSPARENT = 0x00000020;
        internal const int WS_EX_LAYERED = 0x00080000;
        internal const int WS_EX_NOACTIVATE = 0x08000000;
        private const int WM_HOTKEY = 0x0312;
        private const uint MOD_ALT = 0x0001;
        private const uint MOD_CONTROL = 0x0002;
        private const int PauseHotkeyId = 1;
        private const int QuitHotkeyId = 2;
        private Bitmap frame;

        public event EventHandler PauseHotkey;
        public event EventHandler QuitHotkey;
        public bool PauseHotkeyRegistered { get; private set; }
        public bool QuitHotkeyRegistered { get; private set; }
        public int OpacityPercent { get; private set; }

        public SpriteWindow()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            // A near-black key blends the cat's smoothed edges into a dark outline rather than a
            // coloured fringe.
            BackColor = Color.FromArgb(1, 1, 1);
            // Only pixels exactly equal to this colour become see-through, so a sprite pixel of
            // (1, 1, 1) would show as a hole.
            TransparencyKey = BackColor;
            OpacityPercent = 100;
        }

        public static void EnableDpiAwareness()
        {
            Native.SetProcessDPIAware();
        }

        protected override bool ShowWithoutActivation
        {
            get { return true; }
        }

        public void SetOpacityPercent(int value)
        {
            OpacityPercent = value;
            // Opacity runs from 0 to 1, so 100 is fully opaque and 40 gives 0.4.
            Opacity = value / 100.0;
        }

        public void SetFrame(Bitmap image, int x, int y)
        {
            // A copy is kept, because CatAssets.ClearFrames may dispose the caller's frame.
            Bitmap previous = frame;
            // The new frame is in place before the old one is disposed, so a paint in between
            // never draws a disposed bitmap. The window is sized to the frame, which is why
            // OnPaint draws it unscaled at the origin.
            frame = new Bitmap(image);
            SetBounds(x, y, frame.Width, frame.Height);
            Invalidate();
            if (previous != null) previous.Dispose();
        }

        public void MoveTo(int x, int y)
        {
            Location = new Point(x, y);
        }

        public void RestoreTopmost()
        {
            // -1 is HWND_TOPMOST, and the flags are SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE.
            Native.SetWindowPos(Handle, new IntPtr(-1), 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0010);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The bits are OR-ed into the existing style, so the ones Windows Forms set are kept.
            // Doing this here reapplies them whenever the handle is recreated. WS_EX_TRANSPARENT
            // lets clicks fall through to the windows below.
            long style = Native.GetWindowLong(Handle, GWL_EXSTYLE).ToInt64();
            Native.SetWindowLong(Handle, GWL_EXSTYLE, new IntPtr(style | WS_EX_LAYERED | WS_EX_TRANSPARENT | WS_EX_NOACTIVATE));
            // Registration fails when another program already holds the combination. The results
            // are kept so that only hotkeys this window owns are unregistered.
            PauseHotkeyRegistered = Native.RegisterHotKey(Handle, PauseHotkeyId, MOD_CONTROL | MOD_ALT, (uint)Keys.C);
            QuitHotkeyRegistered = Native.RegisterHotKey(Handle, QuitHotkeyId, MOD_CONTROL | MOD_ALT, (uint)Keys.Q);
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            if (PauseHotkeyRegistered) Native.UnregisterHotKey(Handle, PauseHotkeyId);
            if (QuitHotkeyRegistered) Native.UnregisterHotKey(Handle, QuitHotkeyId);
            base.OnHandleDestroyed(e);
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_HOTKEY)
            {
                // WParam carries the id given to RegisterHotKey. A hotkey message with an unknown
                // id still stops here and never reaches the base procedure.
                EventHandler handler = m.WParam.ToInt32() == PauseHotkeyId ? PauseHotkey
                    : m.WParam.ToInt32() == QuitHotkeyId ? QuitHotkey : null;
                if (handler != null) handler(this, EventArgs.Empty);
                return;
            }
            base.WndProc(ref m);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (frame != null) e.Graphics.DrawImageUnscaled(frame, 0, 0);
            base.OnPaint(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && frame != null) frame.Dispose();
            base.Dispose(disposing);
        }
    }
}
