/*
 * Holds deterministic motion tests, a settings store, and the entry point that routes the
 * command-line modes. Main handles --quit and the test and render modes first, then takes a named
 * mutex in the session namespace so only one cat runs, with a separate one for smoke runs; a later
 * launch signals the running copy and exits. MotionTests drive a MotionEngine through fixed Step
 * calls and write PASS/FAIL lines to a report file. Preferences reads and writes key=value lines
 * in settings.ini, which Main's crash handler also reads to pick the error message language.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace CursorCat
{
    public static class MotionTests
    {
        /// <summary>
        /// A 6000-pixel square around the origin, large enough that no test using it ever reaches a
        /// bound, so clamping never mixes into the travel checks.
        /// </summary>
        private static readonly Rectangle LargeArea = new Rectangle(-2000, -2000, 6000, 6000);

        /// <summary>
        /// Runs every check in a fixed order, writes the report as UTF-8 without a byte order mark,
        /// and returns 0 only when no check failed, so the value can serve as a process exit code.
        /// </summary>
        public static int Run(string reportPath)
        {
            StringBuilder report = new StringBuilder();
            int passed = 0;
            int failed = 0;
            report.AppendLine("CursorCat deterministic motion tests");
            Check("Speed is bounded in physical pixels per second", TestSpeedCap, report, ref passed, ref failed);
            Check("A stationary cursor is approached without overshoot", TestStopWithoutOvershoot, report, ref passed, ref failed);
            Check("The resting cat ignores small cursor jitter", TestRestHysteresis, report, ref passed, ref failed);
            Check("Sleep/resume elapsed time cannot produce a leap", TestResumeDelta, report, ref passed, ref failed);
            Check("Negative multi-monitor coordinates remain valid", TestNegativeMonitor, report, ref passed, ref failed);
            Check("Screen edges and oversized sprites clamp safely", TestScreenEdges, report, ref passed, ref failed);
            Check("Pause holds position and still honors screen bounds", TestPause, report, ref passed, ref failed);
            Check("Facing changes horizontally without vertical flutter", TestFacing, report, ref passed, ref failed);
            Check("Uninitialized and invalid input remains safe", TestInitializationAndInvalidInput, report, ref passed, ref failed);
            Check("A rapid cursor reversal does not teleport", TestRapidCursorReversal, report, ref passed, ref failed);
            report.AppendLine();
            report.AppendLine(String.Format(CultureInfo.InvariantCulture, "Result: {0} passed, {1} failed", passed, failed));
            // The full path is resolved first so a bare file name still yields a directory to
            // create.
            string directory = Path.GetDirectoryName(Path.GetFullPath(reportPath));
            if (!Directory.Exists(directory)) Directory.CreateDirectory(directory);
            File.WriteAllText(reportPath, report.ToString(), new UTF8Encoding(false));
            return failed == 0 ? 0 : 1;
        }

        /// <summary>
        /// At speed 200 and 0.033 s the expected step is 200 × 0.033 = 6.6 px, so 100 becomes 106.6
        /// with Y unchanged; at 0.02 s the diagonal step must be 200 × 0.02 = 4 px in total, not 4
        /// px per axis.
        /// </summary>
        private static void TestSpeedCap()
        {
            MotionEngine engine = NewAt(100, 100);
            engine.Step(1000, 150, LargeArea, 100, 0.033, 200, false);
            Near(engine.X, 106.6, 0.000001, "horizontal travel");
            Near(engine.Y, 100, 0.000001, "vertical travel");
            Assert(engine.IsMoving, "The cat should be walking toward a distant cursor.");

            double previousX = engine.X;
            double previousY = engine.Y;
            engine.Step(1000, 1000, LargeArea, 100, 0.02, 200, false);
            Near(Distance(previousX, previousY, engine.X, engine.Y), 4, 0.000001, "diagonal travel");
        }

        /// <summary>
        /// Starting 1000 px short at 240 × 0.033 = 7.92 px per step, 300 steps cover about 2376 px,
        /// which is more than enough to arrive. The sprite's center (X + 50 for size 100) must stop
        /// the trailing distance before the cursor, so X settles near 950 − gap and never passes
        /// it.
        /// </summary>
        private static void TestStopWithoutOvershoot()
        {
            MotionEngine engine = NewAt(0, 100);
            double expectedGap = MotionEngine.GetTrailingDistance(100);
            for (int i = 0; i < 300; i++)
            {
                double before = engine.X;
                engine.Step(1000, 150, LargeArea, 100, 0.033, 240, false);
                Assert(engine.X >= before, "Travel reversed while approaching a fixed cursor.");
                Assert(engine.X + 50 <= 1000 - expectedGap + 0.000001, "Cat overshot its trailing position.");
            }
            Near(engine.X, 950 - expectedGap, 0.25, "final trailing position");
            Assert(!engine.IsMoving, "The cat should sit after reaching its trailing position.");
        }

        /// <summary>
        /// The cat starts with its center already at its trailing position (X 100 + 50 = 150), and
        /// the cursor wobbles ±4 px around the matching cursor X, so the test expects no movement
        /// at all; a 15 px move must restart walking.
        /// </summary>
        private static void TestRestHysteresis()
        {
            MotionEngine engine = NewAt(100, 100);
            double trailingX = 150 + MotionEngine.GetTrailingDistance(100);
            for (int i = 0; i < 200; i++)
                engine.Step(trailingX + ((i % 2 == 0) ? 4 : -4), 150, LargeArea, 100, 0.033, 240, false);
            Near(engine.X, 100, 0, "resting X");
            Near(engine.Y, 100, 0, "resting Y");
            Assert(!engine.IsMoving, "Small cursor jitter restarted walking.");

            engine.Step(trailingX + 15, 150, LargeArea, 100, 0.033, 240, false);
            Assert(engine.IsMoving && engine.X > 100, "A deliberate cursor move must restart following.");
        }

        /// <summary>
        /// A 60-second elapsed time at speed 200 must move only 10 px, as if the step counted for
        /// 0.05 s, rather than the 12000 px a raw product would give.
        /// </summary>
        private static void TestResumeDelta()
        {
            MotionEngine engine = NewAt(100, 100);
            engine.Step(2000, 150, LargeArea, 100, 60.0, 200, false);
            Near(engine.X, 110, 0.000001, "resume travel");
        }

        private static void TestNegativeMonitor()
        {
            // The monitor spans X −1920 to 0 and Y −400 to 680; travel of 6.6 px from −1700 must
            // give −1693.4, showing negative origins are not treated as out of range.
            Rectangle area = new Rectangle(-1920, -400, 1920, 1080);
            MotionEngine engine = NewAt(-1700, -200);
            engine.Step(-300, -150, area, 100, 0.033, 200, false);
            Near(engine.X, -1693.4, 0.000001, "negative-coordinate travel");
            Assert(engine.X >= -1920 && engine.X + 100 <= 0, "Horizontal monitor bounds were violated.");
            Assert(engine.Y >= -400 && engine.Y + 100 <= 680, "Vertical monitor bounds were violated.");
        }

        private static void TestScreenEdges()
        {
            // The area spans X −500 to −100 and Y 30 to 330, so a 100 px sprite can reach at most
            // X −200 and Y 230. These Step calls pass true as the last argument, and the far-off
            // starting positions are still expected to clamp onto those edges.
            Rectangle area = new Rectangle(-500, 30, 400, 300);
            MotionEngine engine = NewAt(10000, 10000);
            engine.Step(-110, 320, area, 100, 0.033, 200, true);
            Near(engine.X, -200, 0, "right edge");
            Near(engine.Y, 230, 0, "bottom edge");
            engine.Reset(-10000, -10000);
            engine.Step(-490, 40, area, 100, 0.033, 200, true);
            Near(engine.X, -500, 0, "left edge");
            Near(engine.Y, 30, 0, "top edge");
            // A 700 px sprite is larger than the 400 × 300 area, so the test expects it pinned to
            // the area's left and top edges.
            engine.Step(-200, 100, area, 700, 0.033, 200, true);
            Near(engine.X, -500, 0, "oversized sprite X");
            Near(engine.Y, 30, 0, "oversized sprite Y");
        }

        /// <summary>
        /// With true as the last argument, even a one-second step toward a far cursor must leave
        /// the cat where it was.
        /// </summary>
        private static void TestPause()
        {
            MotionEngine engine = NewAt(100, 100);
            engine.Step(1000, 150, LargeArea, 100, 0.033, 240, false);
            double x = engine.X;
            double y = engine.Y;
            engine.Step(-1000, -1000, LargeArea, 100, 1.0, 240, true);
            Near(engine.X, x, 0, "paused X");
            Near(engine.Y, y, 0, "paused Y");
            Assert(!engine.IsMoving, "Paused cat should sit.");
            // The new area ends at X −500, so a 100 px sprite must be clamped to −600, and that
            // clamp alone must not count as walking.
            engine.Step(-900, 100, new Rectangle(-1000, 0, 500, 500), 100, 0.033, 240, true);
            Near(engine.X, -600, 0, "paused monitor-change clamp");
            Assert(!engine.IsMoving, "Clamping a paused cat must not start its walking animation.");
        }

        private static void TestFacing()
        {
            MotionEngine engine = NewAt(100, 100);
            engine.Step(-1000, 150, LargeArea, 100, 0.033, 240, false);
            Assert(engine.FacingLeft, "Leftward movement did not face left.");
            for (int i = 0; i < 20; i++)
                engine.Step(engine.X + 50 + ((i % 2 == 0) ? 1 : -1), 1800, LargeArea, 100, 0.033, 240, false);
            Assert(engine.FacingLeft, "Nearly vertical movement changed the previous facing.");
            engine.Step(1800, engine.Y + 50, LargeArea, 100, 0.033, 240, false);
            Assert(!engine.FacingLeft, "Rightward movement did not face right.");
        }

        /// <summary>
        /// A fresh engine is expected to place itself at rest on its first Step. Each later call
        /// carries one bad value (NaN cursor, infinite or negative elapsed time, zero speed), and
        /// the test expects each one to leave the position unchanged.
        /// </summary>
        private static void TestInitializationAndInvalidInput()
        {
            MotionEngine engine = new MotionEngine();
            engine.Step(400, 300, new Rectangle(0, 0, 800, 600), 100, 0.033, 240, false);
            Assert(engine.IsInitialized, "First step did not initialize the cat.");
            Assert(!engine.IsMoving, "Initial trailing position should be at rest.");

            double x = engine.X;
            double y = engine.Y;
            engine.Step(double.NaN, 400, LargeArea, 100, 0.033, 240, false);
            engine.Step(1000, 400, LargeArea, 100, double.PositiveInfinity, 240, false);
            engine.Step(1000, 400, LargeArea, 100, -1, 240, false);
            engine.Step(1000, 400, LargeArea, 100, 0.033, 0, false);
            Near(engine.X, x, 0, "invalid-input X");
            Near(engine.Y, y, 0, "invalid-input Y");
            Assert(!engine.IsMoving, "Invalid input must not animate motion.");
        }

        /// <summary>
        /// The cursor jumps 3800 px every step, and each step may move at most the speed bound 300
        /// × 0.033 = 9.9 px, plus a small rounding margin.
        /// </summary>
        private static void TestRapidCursorReversal()
        {
            MotionEngine engine = NewAt(100, 100);
            for (int i = 0; i < 100; i++)
            {
                double beforeX = engine.X;
                double beforeY = engine.Y;
                engine.Step((i % 2 == 0) ? 1900 : -1900, 150, LargeArea, 100, 0.033, 300, false);
                Assert(Distance(beforeX, beforeY, engine.X, engine.Y) <= 9.900001, "Rapid cursor movement caused a teleport.");
            }
        }

        private static MotionEngine NewAt(double x, double y)
        {
            MotionEngine engine = new MotionEngine();
            engine.Reset(x, y);
            return engine;
        }

        private static double Distance(double x1, double y1, double x2, double y2)
        {
            double dx = x2 - x1;
            double dy = y2 - y1;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// A tolerance of 0 demands exact equality. NaN is tested separately because any comparison
        /// with NaN is false, so a NaN result would otherwise pass.
        /// </summary>
        private static void Near(double actual, double expected, double tolerance, string name)
        {
            if (double.IsNaN(actual) || Math.Abs(actual - expected) > tolerance)
                throw new InvalidOperationException(String.Format(CultureInfo.InvariantCulture, "{0}: expected {1}, actual {2}", name, expected, actual));
        }

        private static void Assert(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException(message);
        }

        /// <summary>
        /// Any exception, not only a failed Near or Assert, is counted as a failure with its
        /// message, so one crashing test does not stop the rest.
        /// </summary>
        private static void Check(string name, Action test, StringBuilder report, ref int passed, ref int failed)
        {
            try
            {
                test();
                passed++;
                report.AppendLine("PASS  " + name);
            }
            catch (Exception exception)
            {
                failed++;
                report.AppendLine("FAIL  " + name + ": " + exception.Message);
            }
        }
    }

    /// <summary>
    /// Defaults hold for any key that is missing or invalid in the file.
    /// </summary>
    internal sealed class Preferences
    {
        public string Coat = "orange";
        public string Language = "ko";
        public int SizeTenths = 8;
        public int Speed = 180;
        public int OpacityPercent = 100;
        public bool Animate = true;
        public bool Welcomed;
        public bool SliderSeen;

        /// <summary>
        /// Each line is split at its first '=' only, so values may themselves contain '='. Only
        /// values in the listed sets or ranges replace a default, and a repeated key keeps its last
        /// valid value. An unreadable file returns the defaults.
        /// </summary>
        public static Preferences Load(string directory)
        {
            Preferences result = new Preferences();
            try
            {
                string path = Path.Combine(directory, "settings.ini");
                if (!File.Exists(path)) return result;
                foreach (string line in File.ReadAllLines(path))
                {
                    string[] parts = line.Split(new char[] { '=' }, 2);
                    if (parts.Length != 2) continue;
                    if (parts[0] == "coat" && (parts[1] == "orange" || parts[1] == "black" || parts[1] == "white" || parts[1] == "siamese" || parts[1] == "tabby")) result.Coat = parts[1];
                    // The language is kept only when it appears in L.Codes.
                    if (parts[0] == "language" && Array.IndexOf(L.Codes, parts[1]) >= 0) result.Language = parts[1];
                    int value;
                    if (parts[0] == "sizeTenths" && Int32.TryParse(parts[1], out value) && value >= 5 && value <= 80) result.SizeTenths = value;
                    if (parts[0] == "speed" && Int32.TryParse(parts[1], out value) && (value == 100 || value == 180 || value == 320)) result.Speed = value;
                    if (parts[0] == "opacityPercent" && Int32.TryParse(parts[1], out value) && value >= 20 && value <= 100) result.OpacityPercent = value;
                    // Animate is turned off only by exactly "false", while Welcomed and SliderSeen
                    // are turned on only by exactly "true", so any other text gives true for the
                    // first and false for the other two.
                    if (parts[0] == "animate") result.Animate = parts[1] != "false";
                    if (parts[0] == "welcomed") result.Welcomed = parts[1] == "true";
                    if (parts[0] == "sliderSeen") result.SliderSeen = parts[1] == "true";
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return result;
        }

        /// <summary>
        /// The full content goes to a .tmp file first, so a failed write leaves the existing
        /// settings.ini as it was.
        /// </summary>
        public void Save(string directory)
        {
            Directory.CreateDirectory(directory);
            string finalPath = Path.Combine(directory, "settings.ini");
            string temporaryPath = finalPath + ".tmp";
            File.WriteAllText(temporaryPath,
                "coat=" + Coat + "\r\n" +
                "language=" + Language + "\r\n" +
                "sizeMode=cursor-scaled\r\n" +
                "sizeTenths=" + SizeTenths.ToString(CultureInfo.InvariantCulture) + "\r\n" +
                "speed=" + Speed.ToString(CultureInfo.InvariantCulture) + "\r\n" +
                "animate=" + (Animate ? "true" : "false") + "\r\n" +
                "opacityPercent=" + OpacityPercent.ToString(CultureInfo.InvariantCulture) + "\r\n" +
                "welcomed=" + (Welcomed ? "true" : "false") + "\r\n" +
                "sliderSeen=" + (SliderSeen ? "true" : "false") + "\r\n",
                Encoding.UTF8);
            if (File.Exists(finalPath))
            {
                // Passing null asks File.Replace to keep no backup; if the replace fails, an
                // overwriting copy followed by deleting the temporary file is tried instead.
                try { File.Replace(temporaryPath, finalPath, null); }
                catch (UnauthorizedAccessException)
                {
                    File.Copy(temporaryPath, finalPath, true);
                    File.Delete(temporaryPath);
                }
                catch (IOException)
                {
                    File.Copy(temporaryPath, finalPath, true);
                    File.Delete(temporaryPath);
                }
            }
            else File.Move(temporaryPath, finalPath);
        }
    }

    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // Settings, logs and default test outputs all live under the local application data
            // folder.
            string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CursorCat");
            try
            {
                // --quit only sets the running copy's Stop event; if no copy has created it, there
                // is nothing to stop and the exit code is still 0.
                if (args.Length > 0 && args[0] == "--quit")
                {
                    try
                    {
                        using (EventWaitHandle stop = EventWaitHandle.OpenExisting(@"Local\CursorCat.Stop")) stop.Set();
                    }
                    catch (WaitHandleCannotBeOpenedException) { }
                    return 0;
                }

                // DPI awareness is set before any test or rendering mode runs.
                SpriteWindow.EnableDpiAwareness();
                if (args.Length > 0 && args[0] == "--self-test")
                    return SelfTests.Run(args.Length > 1 ? args[1] : Path.Combine(directory, "self-test.txt"));
                if (args.Length > 1 && args[0] == "--render-check")
                {
                    SelfTests.SaveRenderCheck(args[1]);
                    return 0;
                }
                if (args.Length > 1 && args[0] == "--walk-render-check")
                {
                    WalkCycleTests.SavePreview(Path.GetFullPath(args[1]));
                    return 0;
                }

                bool smokeMode = args.Length > 0 && args[0] == "--smoke-test";
                // A smoke run uses its own directory and its own mutex name, so it can run beside
                // a normal cat without sharing settings or blocking it.
                if (smokeMode) directory = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine(directory, "smoke-test"));
                bool created;
                // The mutex is requested as initially owned; created comes back false when another
                // process already holds that name.
                using (Mutex mutex = new Mutex(true, @"Local\CursorCat.Pet" + (smokeMode ? ".Smoke" : ""), out created))
                {
                    if (!created)
                    {
                        // A second normal launch signals the running copy's Open event and exits
                        // without starting another cat. A second smoke run ran no check, so it
                        // exits with 1.
                        if (!smokeMode) SignalExistingInstance();
                        return smokeMode ? 1 : 0;
                    }

                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    // ThrowException lets UI-thread exceptions reach the catch in Main instead of
                    // the default Windows Forms exception dialog.
                    Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
                    using (CatApplication app = new CatApplication(directory, smokeMode))
                    {
                        // Settings open before the message loop starts, either on request or on
                        // first run.
                        if (Array.IndexOf(args, "--settings") >= 0 || app.FirstRun) app.OpenSettings();
                        Application.Run(app);
                        return app.ExitCode;
                    }
                }
            }
            catch (Exception exception)
            {
                // Failure to write the log is ignored so the error dialog can still appear.
                try
                {
                    Directory.CreateDirectory(directory);
                    File.WriteAllText(Path.Combine(directory, "error.log"), exception.ToString());
                }
                catch { }
                // Test runs get no dialog, so an unattended run is not blocked by a message box.
                if (Array.IndexOf(args, "--smoke-test") < 0 && Array.IndexOf(args, "--self-test") < 0)
                {
                    string language = Preferences.Load(directory).Language;
                    MessageBox.Show(L.Get(language, "runError") + "\n\n" + exception.Message, L.Get(language, "app"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                return 1;
            }
        }

        /// <summary>
        /// Tries up to 10 times, 100 ms apart, so the running copy has about a second to create its
        /// Open event; if it never opens, the launch ends silently.
        /// </summary>
        private static void SignalExistingInstance()
        {
            for (int attempt = 0; attempt < 10; attempt++)
            {
                try
                {
                    using (EventWaitHandle open = EventWaitHandle.OpenExisting(@"Local\CursorCat.Open"))
                        open.Set();
                    break;
                }
                catch (WaitHandleCannotBeOpenedException)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }
}
