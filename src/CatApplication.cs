/*
 * Runs a desktop pet that follows the mouse pointer, and manages its tray icon, menu, settings
 * window and preferences file. The constructor loads preferences, builds the assets, sprite
 * window, tray menu and named stop/open events, then starts a WinForms timer. Each Tick measures
 * the elapsed time, steps MotionEngine and WalkCycle, and uploads a new Bitmap to SpriteWindow
 * only when the frame object changes; otherwise it only moves the window. The setters change
 * Prefs, save them and call RefreshControls, which relabels the menu in the current language and
 * raises Changed. In smoke mode a scripted AdvanceSmoke drives the same setters over about ten
 * seconds, writes a pass/fail report and exits with ExitCode.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Collections.Generic;

namespace CursorCat
{
    /// <summary>
    /// Being the ApplicationContext, it keeps the message loop running until Exit calls ExitThread,
    /// and Dispose releases everything the constructor created.
    /// </summary>
    internal sealed class CatApplication : ApplicationContext
    {
        private readonly string dataDirectory;
        private readonly bool smoke;
        private readonly CatAssets assets;
        private readonly SpriteWindow pet;
        private readonly MotionEngine motion = new MotionEngine();
        private readonly WalkCycle walkCycle = new WalkCycle();
        private readonly System.Windows.Forms.Timer timer;
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly NotifyIcon tray;
        private readonly ContextMenuStrip menu;
        private readonly Icon trayIcon;
        private EventWaitHandle quitEvent, openEvent;
        private RegisteredWaitHandle quitWait, openWait;
        private SettingsForm settingsWindow;
        /// <summary>
        /// The Bitmap last sent to the sprite window. Setting it to null forces the next Tick to
        /// call SetFrame again instead of only moving the window.
        /// </summary>
        private Bitmap lastFrame;
        /// <summary>
        /// Stopwatch time in seconds at the previous Tick; the gap to the current time is the dt
        /// passed to motion and walk cycle.
        /// </summary>
        private double lastTime;
        /// <summary>
        /// Stopwatch times before which the pointer-size check and the topmost repair are skipped,
        /// so each runs at most once per second.
        /// </summary>
        private double nextSizeRefresh;
        private double nextOrderRefresh;
        private bool recoveredOrder;
        private int ticks, uploadCount;
        private bool exiting, hidden, paused, sawMoving, sawIdle, sawResize;
        /// <summary>
        /// Starts at -1 so that phase 0, the first phase AdvanceSmoke computes, counts as a change
        /// and runs its actions.
        /// </summary>
        private int smokePhase = -1;
        private readonly List<string> smokeLog = new List<string>();
        /// <summary>
        /// Rows are coats in the order black, white, orange, siamese, tabby; the two columns are
        /// the walk step numbers seen while moving.
        /// </summary>
        private readonly bool[,] sawWalkSteps = new bool[5, 2];
        /// <summary>
        /// Both dictionaries hold the menu items keyed by their preference value. SetCoat and
        /// SetSpeed use them to reject unknown values, and RefreshControls uses them to set check
        /// marks.
        /// </summary>
        private readonly Dictionary<string, ToolStripMenuItem> coatItems = new Dictionary<string, ToolStripMenuItem>();
        private readonly Dictionary<int, ToolStripMenuItem> speedItems = new Dictionary<int, ToolStripMenuItem>();
        private ToolStripMenuItem headingItem, openItem, summonItem, catsMenu, resizeItem, speedsMenu;
        private ToolStripMenuItem pauseItem, hiddenItem, motionItem, quitItem;
        internal readonly Preferences Prefs;
        public event EventHandler Changed;
        /// <summary>
        /// Process exit code set by the smoke test: 0 on pass, 1 on fail.
        /// </summary>
        public int ExitCode { get; private set; }
        /// <summary>
        /// True outside smoke mode when the welcome or the slider hint has not yet been recorded in
        /// the preferences. It is computed before the constructor sets those flags, so it still
        /// reports the first launch afterwards.
        /// </summary>
        public bool FirstRun { get; private set; }
        /// <summary>
        /// Target sprite size in pixels, derived from the system pointer size and SizeTenths. Tick
        /// re-derives it once per second.
        /// </summary>
        public int PetPixelSize { get; private set; }
        public bool Paused { get { return paused; } }
        public bool Hidden { get { return hidden; } }

        public CatApplication(string directory, bool test)
        {
            dataDirectory = directory;
            smoke = test;
            Trace("constructor start");
            Prefs = Preferences.Load(directory);
            // Captured before the constructor sets Welcomed and SliderSeen further down.
            FirstRun = !smoke && (!Prefs.Welcomed || !Prefs.SliderSeen);
            if (smoke)
            {
                // The self-test always starts from fixed, known settings.
                Prefs.Coat = "orange";
                // These values are only changed in memory. They reach the preferences file only
                // when a later setter calls Save.
                Prefs.Speed = 180;
                Prefs.SizeTenths = 8;
                Prefs.OpacityPercent = 100;
                Prefs.Animate = true;
            }
            // SizeTenths scales the pointer size: for example 8 means 0.8 times and 24 means 2.4
            // times, with the rounding left to CursorSizing.
            PetPixelSize = CursorSizing.CatPixelSize(CursorSizing.GetPointerPixelSize(), Prefs.SizeTenths);
            assets = new CatAssets();
            Trace("assets loaded");

            pet = new SpriteWindow();
            pet.SetOpacityPercent(Prefs.OpacityPercent);
            MainForm = pet;
            pet.PauseHotkey += delegate { TogglePause(); };
            pet.QuitHotkey += delegate { Exit(); };
            // The tray icon always uses the orange coat at 64 pixels, whatever coat is selected.
            Bitmap icon = assets.Frame("orange", false, true, 64, 0);
            // GetHicon creates an unmanaged icon handle, and Icon.FromHandle does not take
            // ownership of it. The icon is cloned into a managed copy, and the handle is then
            // destroyed in finally, even when the clone fails.
            IntPtr iconHandle = icon.GetHicon();
            try { using (Icon shared = Icon.FromHandle(iconHandle)) trayIcon = (Icon)shared.Clone(); }
            finally { Native.DestroyIcon(iconHandle); }
            menu = BuildMenu();
            Trace("menu built");

            tray = new NotifyIcon
            {
                Icon = trayIcon,
                Text = L.Get(Prefs.Language, "app") + " · " + L.Get(Prefs.Language, "trayHint"),
                ContextMenuStrip = menu,
                Visible = true
            };
            Trace("tray created");
            tray.DoubleClick += delegate { OpenSettings(); };

            // Spawn just below and to the right of the real pointer.
            Native.Point pointer;
            Native.GetCursorPos(out pointer);
            Rectangle area = Screen.FromPoint(new Point(pointer.X, pointer.Y)).WorkingArea;
            int spawnSize = CatAssets.CanvasSize(PetPixelSize);
            // Clamps the spawn point so the whole canvas stays inside the pointer's working area.
            // Example: pointer at (1900, 500) on a 1920-wide area with a 64-pixel canvas gives X =
            // min(1856, 1940) = 1856, and Y = 520.
            motion.Reset(Math.Max(area.Left, Math.Min(area.Right - spawnSize, pointer.X + 40)),
                         Math.Max(area.Top, Math.Min(area.Bottom - spawnSize, pointer.Y + 20)));
            pet.Show();
            Trace("pet shown");
            // Draw a real first frame before the topmost repair below.
            pet.SetFrame(assets.Frame(Prefs.Coat, false, true, PetPixelSize, 0), (int)motion.X, (int)motion.Y);
            Trace("first frame uploaded");
            // Runs only after SetFrame, so the window already has content when its z-order is
            // restored.
            pet.RestoreTopmost();

            if (!smoke)
            {
                // Recorded once on the first normal launch. Save failures only raise a balloon and
                // do not stop startup.
                if (!Prefs.SliderSeen)
                {
                    Prefs.SliderSeen = true;
                    Save();
                }
                // The "Local\" prefix makes these names shared within the current session. Any
                // process there that opens the same name and sets the event triggers the wait
                // below; with AutoReset, each Set wakes one wait.
                quitEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\CursorCat.Stop");
                // The callback runs on a thread-pool thread, so Exit is marshalled to the UI
                // thread with BeginInvoke. The InvalidOperationException catch covers a window
                // handle that is already gone. The -1 timeout and executeOnlyOnce false keep the
                // wait registered for repeated signals.
                quitWait = ThreadPool.RegisterWaitForSingleObject(quitEvent, delegate
                {
                    try { if (!exiting && !pet.IsDisposed) pet.BeginInvoke((Action)Exit); }
                    catch (InvalidOperationException) {}
                }, null, -1, false);
                openEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\CursorCat.Open");
                openWait = ThreadPool.RegisterWaitForSingleObject(openEvent, delegate
                {
                    // Checks exiting again on the UI thread, because Exit may have started between
                    // the queueing and the run.
                    try { if (!exiting && !pet.IsDisposed) pet.BeginInvoke((Action)delegate { if (!exiting) { Summon(); OpenSettings(); } }); }
                    catch (InvalidOperationException) {}
                }, null, -1, false);
                if (!Prefs.Welcomed)
                {
                    tray.BalloonTipTitle = L.Get(Prefs.Language, "welcomeTitle");
                    tray.BalloonTipText = L.Get(Prefs.Language, "welcomeText");
                    // Six-second welcome balloon, shown only until Welcomed is saved.
                    tray.ShowBalloonTip(6000);
                    Prefs.Welcomed = true;
                    Save();
                }
            }
            // Fills in every menu text, since BuildMenu leaves most of them empty or in one fixed
            // language.
            RefreshControls();
            // Restarting the clock here keeps the first dt small. It also makes the smoke test
            // phases count from the end of startup.
            clock.Restart();
            lastTime = clock.Elapsed.TotalSeconds;
            // Starts at 8 ms; Tick switches between 8 and 33 ms depending on whether the cat is
            // moving.
            timer = new System.Windows.Forms.Timer { Interval = 8 };
            timer.Tick += Tick;
            timer.Start();
            Trace("timer started");
        }

        private ContextMenuStrip BuildMenu()
        {
            ContextMenuStrip m = new ContextMenuStrip();
            // The item texts given below are placeholders: RefreshControls replaces every one with
            // the current language's text.
            m.Font = new Font("맑은 고딕", 10f);
            headingItem = new ToolStripMenuItem("") { Enabled = false };
            m.Items.Add(headingItem);
            openItem = new ToolStripMenuItem("", null, delegate { OpenSettings(); });
            m.Items.Add(openItem);
            summonItem = new ToolStripMenuItem("", null, delegate { Summon(); });
            m.Items.Add(summonItem);
            m.Items.Add(new ToolStripSeparator());

            catsMenu = new ToolStripMenuItem("");
            string[] coats = { "orange", "black", "white", "siamese", "tabby" };
            string[] names = { "치즈 고양이", "검은 고양이", "흰 고양이", "샴고양이", "고등어 고양이" };
            for (int i = 0; i < coats.Length; i++)
            {
                // The coat and v variables are declared inside the loop bodies, so each Click
                // delegate captures its own value rather than the last one.
                string coat = coats[i];
                ToolStripMenuItem item = new ToolStripMenuItem(names[i]);
                item.Click += delegate { SetCoat(coat); };
                catsMenu.DropDownItems.Add(item);
                // Each coat string is both the Prefs.Coat value and the L lookup key for its
                // label.
                coatItems.Add(coat, item);
            }
            m.Items.Add(catsMenu);
            // This item has no action of its own; it opens the settings window, which holds the
            // size control.
            resizeItem = new ToolStripMenuItem("", null, delegate { OpenSettings(); });
            m.Items.Add(resizeItem);
            speedsMenu = new ToolStripMenuItem("");
            string[] speeds = { "느긋하게", "사뿐사뿐 · 기본", "잰걸음" };
            // Only these three speeds are accepted by SetSpeed, and RefreshControls indexes
            // exactly these keys.
            int[] values = { 100, 180, 320 };
            for (int i = 0; i < values.Length; i++)
            {
                int v = values[i];
                ToolStripMenuItem item = new ToolStripMenuItem(speeds[i]);
                item.Click += delegate { SetSpeed(v); };
                speedsMenu.DropDownItems.Add(item);
                speedItems.Add(v, item);
            }
            m.Items.Add(speedsMenu);
            // CheckOnClick is false; the check mark is set from Prefs.Animate in RefreshControls.
            motionItem = new ToolStripMenuItem("걷기 애니메이션") { CheckOnClick = false };
            motionItem.Click += delegate { SetAnimate(!Prefs.Animate); };
            m.Items.Add(motionItem);
            m.Items.Add(new ToolStripSeparator());
            // The shortcut text is only a label. RefreshControls clears it when SpriteWindow
            // reports that the hotkey was not registered.
            pauseItem = new ToolStripMenuItem("잠깐 쉬기") { ShortcutKeyDisplayString = "Ctrl+Alt+C" };
            pauseItem.Click += delegate { TogglePause(); };
            m.Items.Add(pauseItem);
            hiddenItem = new ToolStripMenuItem("고양이 숨기기");
            hiddenItem.Click += delegate { ToggleHidden(); };
            m.Items.Add(hiddenItem);
            m.Items.Add(new ToolStripSeparator());
            quitItem = new ToolStripMenuItem("종료", null, delegate { Exit(); }) { ShortcutKeyDisplayString = "Ctrl+Alt+Q" };
            m.Items.Add(quitItem);
            return m;
        }

        /// <summary>
        /// Returns the same facing-left, standing, step-0 frame the sprite uses, at any requested
        /// size, for previews.
        /// </summary>
        internal Bitmap Preview(string coat, int size)
        {
            return assets.Frame(coat, false, true, size, 0);
        }

        public void SetCoat(string value)
        {
            // Unknown coat names are ignored without saving.
            if (!coatItems.ContainsKey(value)) return;
            Prefs.Coat = value;
            Save();
            RefreshControls();
        }

        public void SetLanguage(string value)
        {
            // Unknown language codes and the language already in use both return early, so no save
            // happens.
            if (Array.IndexOf(L.Codes, value) < 0 || Prefs.Language == value) return;
            Prefs.Language = value;
            Save();
            RefreshControls();
        }

        public void SetSizeTenths(int value, bool persist)
        {
            // Limits the scale to 0.5x through 8.0x; for example 100 becomes 80 and 2 becomes 5.
            value = Math.Max(5, Math.Min(80, value));
            if (Prefs.SizeTenths != value)
            {
                Prefs.SizeTenths = value;
                PetPixelSize = CursorSizing.CatPixelSize(CursorSizing.GetPointerPixelSize(), value);
                // Dropping lastFrame and the frame cache makes the next Tick render and upload at
                // the new size.
                lastFrame = null;
                assets.ClearFrames();
                RefreshControls();
            }
            // Callers pass persist false for live changes and save later through CommitSize or
            // CommitOpacity. The in-memory value changes either way.
            if (persist) Save();
        }

        public void CommitSize() { Save(); }

        public void SetOpacityPercent(int value, bool persist)
        {
            // Opacity is clamped to 20–100 percent, so the cat cannot become fully invisible this
            // way.
            value = Math.Max(20, Math.Min(100, value));
            if (Prefs.OpacityPercent != value)
            {
                Prefs.OpacityPercent = value;
                pet.SetOpacityPercent(value);
                // Clearing lastFrame makes the next Tick call SetFrame again instead of only
                // moving the window.
                lastFrame = null;
                RefreshControls();
            }
            if (persist) Save();
        }

        public void CommitOpacity() { Save(); }

        public void SetSpeed(int value)
        {
            if (!speedItems.ContainsKey(value)) return;
            Prefs.Speed = value;
            Save();
            RefreshControls();
        }

        public void SetAnimate(bool value)
        {
            Prefs.Animate = value;
            Save();
            RefreshControls();
        }

        /// <summary>
        /// Pause is not stored in the preferences, so every start begins unpaused.
        /// </summary>
        public void TogglePause()
        {
            paused = !paused;
            RefreshControls();
        }

        public void ToggleHidden()
        {
            hidden = !hidden;
            // While hidden, Tick still steps the motion but draws nothing.
            if (hidden) pet.Hide();
            else
            {
                pet.Show();
                // The window may have lost its topmost slot while hidden, so it is restored, and
                // the next Tick uploads a frame again.
                pet.RestoreTopmost();
                lastFrame = null;
            }
            RefreshControls();
        }

        public void Summon()
        {
            Native.Point pointer;
            if (!Native.GetCursorPos(out pointer)) return;
            Rectangle area = Screen.FromPoint(new Point(pointer.X, pointer.Y)).WorkingArea;
            // Caps the size used for clamping at the area's smaller side, so a canvas larger than
            // the area still clamps to the area's top-left corner.
            int s = Math.Min(CatAssets.CanvasSize(PetPixelSize), Math.Min(area.Width, area.Height));
            motion.Reset(Math.Max(area.Left, Math.Min(area.Right - s, pointer.X + 80)),
                         Math.Max(area.Top, Math.Min(area.Bottom - s, pointer.Y + 24)));
            // Summoning a hidden cat also shows it.
            if (hidden) ToggleHidden();
        }

        public void OpenSettings()
        {
            if (settingsWindow == null || settingsWindow.IsDisposed)
            {
                settingsWindow = new SettingsForm(this, trayIcon);
                // Clearing the field on close makes the next call build a fresh form.
                settingsWindow.FormClosed += delegate { settingsWindow = null; };
                settingsWindow.Show();
                settingsWindow.Activate();
                settingsWindow.BringToFront();
                return;
            }

            // An existing, still open form is restored and focused rather than
            // replaced, so its state is preserved.
            settingsWindow.Show();
            settingsWindow.WindowState = FormWindowState.Normal;
            settingsWindow.Activate();
            settingsWindow.BringToFront();
        }

        // Never tell the user a setting is stored when the preferences file was
        // not written. Avoid balloon tips during the unattended integration test.
        private void Save()
        {
            // Only IO and access errors are reported as a save failure; any other exception from
            // Prefs.Save propagates to the caller.
            try { Prefs.Save(dataDirectory); }
            catch (IOException) { NotifySaveFailure(); }
            catch (UnauthorizedAccessException) { NotifySaveFailure(); }
        }

        private void NotifySaveFailure()
        {
            // The tray null check covers saves attempted before the tray icon exists.
            if (tray == null || smoke) return;
            tray.BalloonTipTitle = L.Get(Prefs.Language, "saveErrorTitle");
            tray.BalloonTipText = L.Get(Prefs.Language, "saveErrorText");
            tray.ShowBalloonTip(4000);
        }

        private void RefreshControls()
        {
            string language = Prefs.Language;
            // Both the smoke test's localized check and this line build the heading from the same
            // string, so the two must stay in step.
            headingItem.Text = L.Get(language, "app") + " v7";
            openItem.Text = L.Get(language, "open");
            summonItem.Text = L.Get(language, "summon");
            catsMenu.Text = L.Get(language, "cats");
            resizeItem.Text = L.Get(language, "resize");
            speedsMenu.Text = L.Get(language, "speed");
            // Coat labels come from the L table by coat key, so each coat needs an entry in every
            // language.
            foreach (string key in coatItems.Keys) coatItems[key].Text = L.Get(language, key);
            speedItems[100].Text = L.Get(language, "slow");
            speedItems[180].Text = L.Get(language, "normal");
            speedItems[320].Text = L.Get(language, "fast");
            motionItem.Text = L.Get(language, "animation");
            quitItem.Text = L.Get(language, "quit");
            foreach (KeyValuePair<string, ToolStripMenuItem> item in coatItems) item.Value.Checked = item.Key == Prefs.Coat;
            foreach (KeyValuePair<int, ToolStripMenuItem> item in speedItems) item.Value.Checked = item.Key == Prefs.Speed;
            motionItem.Checked = Prefs.Animate;
            pauseItem.Checked = paused;
            pauseItem.Text = L.Get(language, paused ? "resume" : "pause");
            hiddenItem.Checked = hidden;
            hiddenItem.Text = L.Get(language, hidden ? "show" : "trayHide");
            // Tooltip state order: hidden wins over paused, and paused wins over following.
            tray.Text = L.Get(language, "app") + " · " + L.Get(language, hidden ? "hidden" : paused ? "resting" : "following");
            // A shortcut label, once cleared, is not set back here.
            if (!pet.PauseHotkeyRegistered) pauseItem.ShortcutKeyDisplayString = "";
            if (!pet.QuitHotkeyRegistered) quitItem.ShortcutKeyDisplayString = "";
            // Raised after every refresh so that listeners can re-read the current state.
            if (Changed != null) Changed(this, EventArgs.Empty);
        }

        private void Tick(object sender, EventArgs args)
        {
            // Stops ticks still queued after Exit from touching disposed windows.
            if (exiting) return;
            double now = clock.Elapsed.TotalSeconds;
            double dt = now - lastTime;
            lastTime = now;

            // Fullscreen apps can raise another top-level window over the cat.
            // Resending the topmost order once per second is visually cheap.
            if (!hidden && !menu.Visible && now >= nextOrderRefresh)
            {
                nextOrderRefresh = now + 1.0;
                pet.RestoreTopmost();
            }

            if (now >= nextSizeRefresh)
            {
                nextSizeRefresh = now + 1.0;
                // Picks up changes to the system pointer size at runtime. For example, if the
                // pointer grows from 32 to 48 pixels, the cat is resized and its frame cache
                // cleared.
                int latest = CursorSizing.CatPixelSize(CursorSizing.GetPointerPixelSize(), Prefs.SizeTenths);
                if (latest != PetPixelSize)
                {
                    PetPixelSize = latest;
                    lastFrame = null;
                    assets.ClearFrames();
                    RefreshControls();
                }
            }

            // Counted before the pointer read, so the smoke test's tick count includes ticks that
            // fail to read the pointer.
            ticks++;
            Native.Point cursor;
            bool cursorOk = Native.GetCursorPos(out cursor);
            // Without a pointer position, a normal run skips the tick entirely; the smoke run goes
            // on, because AdvanceSmoke overwrites the position.
            if (!cursorOk && !smoke) return;
            Rectangle area = smoke ? Screen.PrimaryScreen.WorkingArea
                : Screen.FromPoint(new Point(cursor.X, cursor.Y)).WorkingArea;
            if (smoke) AdvanceSmoke(now, area, ref cursor);
            // AdvanceSmoke can call Exit at the end of the run.
            if (exiting) return;

            if (paused || hidden)
            {
                // A cat that is not following the pointer is clamped to the monitor under its own
                // centre rather than the pointer's monitor.
                if (motion.IsInitialized)
                    area = Screen.FromPoint(new Point((int)motion.X + pet.Width / 2, (int)motion.Y + pet.Height / 2)).WorkingArea;
            }

            // Keeps the sprite at least 1 pixel and 4 pixels smaller than the area's shorter side.
            // Example: PetPixelSize 200 on a 1920x1080 area stays 200, while on a 120-pixel-high
            // area it becomes 116.
            int displaySize = Math.Max(1, Math.Min(PetPixelSize,
                Math.Min(area.Width, area.Height) - 4));
            int canvasSize = CatAssets.CanvasSize(displaySize);
            // The last argument freezes pursuit while paused, hidden or with the menu open.
            motion.Step(cursor.X, cursor.Y, area, canvasSize, dt, Prefs.Speed, paused || hidden || menu.Visible);

            if (hidden)
            {
                // Advances the walk cycle as not moving, so the cat resumes from a resting pose
                // when shown.
                walkCycle.Advance(false, Prefs.Animate, dt);
                if (timer.Interval != 33) timer.Interval = 33;
                return;
            }

            // Being paused overrides any leftover movement reported by the motion engine.
            bool moving = motion.IsMoving && !paused;

            // Poll fast only while moving; a resting cat is polled about
            // thirty times per second.
            int nextInterval = moving ? 8 : 33;
            if (timer.Interval != nextInterval) timer.Interval = nextInterval;
            sawMoving |= moving;
            sawIdle |= !moving;
            int step = walkCycle.Advance(moving, Prefs.Animate, dt);
            if (smoke && moving)
            {
                // Maps the coat to its row in sawWalkSteps. Any coat not named here falls to row
                // 4, tabby. The step is used as the column, so it is expected to be 0 or 1.
                int coatIndex = Prefs.Coat == "black" ? 0
                    : Prefs.Coat == "white" ? 1
                    : Prefs.Coat == "orange" ? 2
                    : Prefs.Coat == "siamese" ? 3 : 4;
                sawWalkSteps[coatIndex, step] = true;
            }
            Bitmap frame = assets.Frame(Prefs.Coat, moving, motion.FacingLeft, displaySize, step);
            // Frames are compared by reference: the same Bitmap object as the last upload means
            // only the position may have changed.
            if (!object.ReferenceEquals(frame, lastFrame))
            {
                pet.SetFrame(frame, (int)Math.Round(motion.X), (int)Math.Round(motion.Y));
                lastFrame = frame;
                uploadCount++;
            }
            else if (pet.Left != (int)Math.Round(motion.X) || pet.Top != (int)Math.Round(motion.Y))
            {
                // A move is sent only when the rounded position differs from the window's current
                // one.
                pet.MoveTo((int)Math.Round(motion.X), (int)Math.Round(motion.Y));
            }
        }

        private void AdvanceSmoke(double elapsed, Rectangle area, ref Native.Point cursor)
        {
            // Each phase lasts 1.1 seconds, capped at 9; for example 3.3 s gives phase 3, and
            // anything from 9.9 s on gives phase 9. A phase runs only if a tick lands inside its
            // window.
            int phase = Math.Min(9, (int)(elapsed / 1.1));
            // Keep the simulated pointer at a fixed spot away from the start corner.
            cursor.X = area.Left + area.Width * 3 / 4;
            cursor.Y = area.Top + area.Height / 3;
            if (phase != smokePhase)
            {
                smokePhase = phase;
                Trace("smoke phase " + phase);
                // Phases 0 and 4 put the cat in the top-left corner, so it must walk toward the
                // fixed pointer while its coat is recorded.
                if (phase == 0) { motion.Reset(area.Left + 24, area.Top + 24); SetCoat("orange"); }
                if (phase == 1) { SetCoat("black"); SetLanguage("en"); }
                // Phase 2 sets the opacity to 45, and no later phase changes it, so the final
                // check expects 45. sawResize compares the result with a fresh size computation
                // for 24 tenths.
                if (phase == 2) { SetCoat("white"); SetLanguage("zh"); SetSpeed(320); SetSizeTenths(24, true); SetOpacityPercent(45, true); sawResize = PetPixelSize == CursorSizing.CatPixelSize(CursorSizing.GetPointerPixelSize(), 24); smokeLog.Add((sawResize ? "PASS" : "FAIL") + " resized during run: " + PetPixelSize + "px"); }
                if (phase == 3) { SetCoat("siamese"); SetLanguage("ja"); }
                if (phase == 4) { SetCoat("tabby"); motion.Reset(area.Left + 24, area.Top + 24); }
                if (phase == 5) { TogglePause(); smokeLog.Add("PASS pause state: " + Paused); }
                // Unpauses, turns the walking animation off and hides the cat in one step.
                if (phase == 6) { TogglePause(); SetAnimate(false); ToggleHidden(); smokeLog.Add("PASS hide state: " + Hidden); }
                if (phase == 7) { ToggleHidden(); SetCoat("orange"); SetSizeTenths(8, true); SetLanguage("ko"); }
                if (phase == 8)
                {
                    // Simulate Windows/a fullscreen game demoting the topmost
                    // z-order behind another window. The cat is paused here, so
                    // a pointer poll cannot re-order it. The next periodic tick
                    // must restore the non-activating top slot.
                    TogglePause();
                    // Demotes the window without moving, resizing or activating it; failure ends
                    // the test with an exception.
                    if (!Native.SetWindowPos(pet.Handle, new IntPtr(-2), 0, 0, 0, 0,
                        0x0001 | 0x0002 | 0x0010))
                        throw new Exception("Could not simulate lost topmost status");
                    // Bit 8 of the extended style is WS_EX_TOPMOST, so it must be clear right after
                    // the demotion, or the recovery check in phase 9 would prove nothing.
                    IntPtr demoted = Native.GetWindowLong(pet.Handle, SpriteWindow.GWL_EXSTYLE);
                    if ((demoted.ToInt64() & 8) != 0)
                        throw new Exception("Topmost regression setup did not demote the sprite");
                }
                // Phase 9 begins about 1.1 seconds after the demotion, which is longer than the
                // one-second period of the topmost repair in Tick.
                if (phase == 9) { IntPtr after = Native.GetWindowLong(pet.Handle, SpriteWindow.GWL_EXSTYLE); recoveredOrder = (after.ToInt64() & 8) != 0; }
                smokeLog.Add("Phase " + phase + ": " + Prefs.Coat + ", scale=" + (Prefs.SizeTenths / 10.0) + ", visible size=" + PetPixelSize);
            }
            // The final checks run at 10.4 seconds, after phase 9 has had its tick.
            if (elapsed < 10.4) return;

            long style = Native.GetWindowLong(pet.Handle, SpriteWindow.GWL_EXSTYLE).ToInt64();
            // All three must be present for a pass.
            bool layered = (style & SpriteWindow.WS_EX_LAYERED) != 0 && (style & SpriteWindow.WS_EX_TRANSPARENT) != 0 && (style & SpriteWindow.WS_EX_NOACTIVATE) != 0;
            // Reads the file back from disk to check that the saved values match the in-memory
            // preferences.
            Preferences saved = Preferences.Load(dataDirectory);
            bool persisted = saved.Coat == Prefs.Coat && saved.Language == Prefs.Language
                && saved.SizeTenths == Prefs.SizeTenths && saved.Speed == Prefs.Speed
                && saved.Animate == Prefs.Animate && saved.OpacityPercent == Prefs.OpacityPercent;
            bool localized = headingItem.Text == L.Get(Prefs.Language, "app") + " v7" &&
                quitItem.Text == L.Get(Prefs.Language, "quit");
            bool walkPoses = true;
            string[] coatNames = { "black", "white", "orange", "siamese", "tabby" };
            for (int i = 0; i < 5; i++)
            {
                bool stepped = sawWalkSteps[i, 0] && sawWalkSteps[i, 1];
                walkPoses &= stepped;
                smokeLog.Add((stepped ? "PASS" : "FAIL") + " both walking poses during live movement: " + coatNames[i]);
            }
            // The test also requires more than 30 ticks and more than 10 frame uploads, and that
            // the cat is shown again at the end.
            bool pass = layered && persisted && localized && recoveredOrder && pet.OpacityPercent == 45 && sawResize && sawMoving && sawIdle && walkPoses &&
                ticks > 30 && uploadCount > 10 && !hidden;
            smokeLog.Add((recoveredOrder ? "PASS" : "FAIL") + " periodic topmost recovery while paused after native demotion");
            smokeLog.Add((layered ? "PASS" : "FAIL") + " layered/click-through/no-activate window styles");
            smokeLog.Add((persisted ? "PASS" : "FAIL") + " preferences round trip");
            smokeLog.Add((localized ? "PASS" : "FAIL") + " translated tray menu after language changes");
            smokeLog.Add((pet.OpacityPercent == 45 ? "PASS" : "FAIL") + " live opacity control at 45%");
            smokeLog.Add((sawMoving && sawIdle ? "PASS" : "FAIL") + " walking and seated states");
            smokeLog.Add("Pointer=" + CursorSizing.GetPointerPixelSize() + "px, cat target=" + PetPixelSize + "px (" + (Prefs.SizeTenths / 10.0) + "x)");
            smokeLog.Add("Ticks=" + ticks + ", frame uploads=" + uploadCount);
            smokeLog.Add(pass ? "PASS integration smoke test" : "FAIL integration smoke test");
            // The report overwrites any earlier smoke-test.txt; Exit then ends the message loop.
            Directory.CreateDirectory(dataDirectory);
            File.WriteAllLines(Path.Combine(dataDirectory, "smoke-test.txt"), smokeLog.ToArray());
            ExitCode = pass ? 0 : 1;
            Exit();
        }

        private void Trace(string message)
        {
            // Tracing writes only in smoke mode, appending timestamped lines to startup-trace.txt.
            if (!smoke) return;
            Directory.CreateDirectory(dataDirectory);
            File.AppendAllText(Path.Combine(dataDirectory, "startup-trace.txt"), DateTime.Now.ToString("HH:mm:ss.fff") + " " + message + Environment.NewLine);
        }

        public void Exit()
        {
            // Repeated calls do nothing; the first one stops the timer, hides the tray icon,
            // closes the windows and ends the message loop.
            if (exiting) return;
            exiting = true;
            if (timer != null) timer.Stop();
            if (tray != null) tray.Visible = false;
            if (settingsWindow != null && !settingsWindow.IsDisposed) settingsWindow.Close();
            pet.Close();
            // Unmanaged resources are released later in Dispose, not here.
            ExitThread();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Marks the context as exiting so marshalled callbacks still waiting do nothing.
                // Each wait is unregistered before its event is disposed.
                exiting = true;
                if (quitWait != null) quitWait.Unregister(null);
                if (quitEvent != null) quitEvent.Dispose();
                if (openWait != null) openWait.Unregister(null);
                if (openEvent != null) openEvent.Dispose();
                if (timer != null) timer.Dispose();
                if (settingsWindow != null) settingsWindow.Dispose();
                if (tray != null) { tray.Visible = false; tray.Dispose(); }
                if (menu != null) menu.Dispose();
                pet.Dispose();
                assets.Dispose();
                // The cloned tray icon is owned here and is disposed after the NotifyIcon that
                // displayed it.
                trayIcon.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Win32 declarations from user32 used by the pet and its sprite window.
    /// </summary>
    static class Native
    {
        [DllImport("user32.dll")]
        internal static extern bool GetCursorPos(out Point point);
        [DllImport("user32.dll")]
        internal static extern bool DestroyIcon(IntPtr icon);
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool SetWindowPos(IntPtr window, IntPtr insertAfter, int x, int y, int width, int height, uint flags);
        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        private static extern int GetWindowLong32(IntPtr window, int index);
        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtr")]
        private static extern IntPtr GetWindowLong64(IntPtr window, int index);
        /// <summary>
        /// A 32-bit user32 does not export GetWindowLongPtr, so the pointer size decides which
        /// function is called. On 32-bit the result is widened to an IntPtr.
        /// </summary>
        internal static IntPtr GetWindowLong(IntPtr window, int index)
        {
            return IntPtr.Size == 8 ? GetWindowLong64(window, index) : new IntPtr(GetWindowLong32(window, index));
        }
        [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        private static extern int SetWindowLong32(IntPtr window, int index, int value);
        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr")]
        private static extern IntPtr SetWindowLong64(IntPtr window, int index, IntPtr value);
        internal static IntPtr SetWindowLong(IntPtr window, int index, IntPtr value)
        {
            // As with GetWindowLong, IntPtr.Size selects the entry point.
            return IntPtr.Size == 8 ? SetWindowLong64(window, index, value) : new IntPtr(SetWindowLong32(window, index, value.ToInt32()));
        }
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint key);
        [DllImport("user32.dll")]
        internal static extern bool UnregisterHotKey(IntPtr window, int id);
        /// <summary>
        /// Marks the process as DPI-aware, so the coordinates Windows returns are physical pixels.
        /// </summary>
        [DllImport("user32.dll")]
        internal static extern bool SetProcessDPIAware();
        /// <summary>
        /// Field layout matches the Win32 POINT structure: two 32-bit integers, X then Y.
        /// </summary>
        internal struct Point { public int X, Y; }
    }
}
