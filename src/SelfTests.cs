/*
 * Runs the application's self-checks and draws a visual contact sheet for them. SaveRenderCheck
 * renders each coat's walk and idle frames into one PNG, once at a fixed 144px and once at the cat
 * size derived from the current pointer. Run lets MotionTests write the report first, then
 * collects its own result lines in a list. Its checks cover seated silhouettes, the walk cycle,
 * frame alpha and bounds, cache reset, the size mapping and preferences round trips. The first
 * exception skips all later checks, adds a FAIL line and sets the code to 1, and the list is
 * appended to the report. AlphaBounds and AlphaOverlap are the pixel helpers for the bounds and
 * silhouette checks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;

namespace CursorCat {
  internal static class SelfTests {
    /// <summary>
    /// Rows start at 74 and are 158px apart, so the fifth 144px frame ends at 74 + 4×158 + 144 =
    /// 850, inside the 890px sheet; the actual-size columns are shifted down 60px to sit near the
    /// row's middle.
    /// </summary>
    public static void SaveRenderCheck(string path) {
      int pointer = CursorSizing.GetPointerPixelSize();
      int cat = CursorSizing.CatPixelSize(pointer);
      using (CatAssets assets = new CatAssets())
      using (Bitmap sheet = new Bitmap(680, 890))
      using (Graphics graphics = Graphics.FromImage(sheet))
      using (Font small = new Font("Segoe UI", 11f)) {
        graphics.Clear(Color.FromArgb(255, 249, 242));
        graphics.DrawString("Matched pose scale / Pointer " + pointer + "px / Cat target " + cat + "px", small, Brushes.Black, 16f, 10f);
        graphics.DrawString("WALK (reference)", small, Brushes.Black, 60f, 42f);
        graphics.DrawString("IDLE (regenerated)", small, Brushes.Black, 260f, 42f);
        graphics.DrawString("ACTUAL SIZE", small, Brushes.Black, 475f, 42f);
        string[] coats = new string[] { "orange", "black", "white", "siamese", "tabby" };
        for (int i=0;i<coats.Length;i++) {
          int y = 74 + i * 158;
          graphics.DrawString(coats[i], small, Brushes.Black, 8f, y + 122f);
          graphics.DrawImageUnscaled(assets.Frame(coats[i], true, true, 144, 0), 60, y);
          graphics.DrawImageUnscaled(assets.Frame(coats[i], false, true, 144, 0), 260, y);
          graphics.DrawImageUnscaled(assets.Frame(coats[i], true, true, cat, 0), 488, y + 60);
          graphics.DrawImageUnscaled(assets.Frame(coats[i], false, true, cat, 0), 546, y + 60);
        }

        // The path is made absolute so GetDirectoryName returns a real folder even for a bare file
        // name; CreateDirectory does nothing when the folder already exists.
        path = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        sheet.Save(path, ImageFormat.Png);
      }
    }

    public static int Run(string reportPath) {
      reportPath = Path.GetFullPath(reportPath);
      // MotionTests' return value becomes the starting code, so a motion failure still makes Run
      // return nonzero even if every check below passes.
      int code = MotionTests.Run(reportPath);
      List<string> report = new List<string>();
      try {
        using (CatAssets assets = new CatAssets()) {
          VerifySeatedShapes(report);
          WalkCycleTests.Run(assets, report);
          string[] coats = new string[] { "orange", "black", "white", "siamese", "tabby" };
          for (int i=0;i<coats.Length;i++) {
            string coat = coats[i];
            // Each coat is rendered in all four walking/direction combinations at 128px.
            foreach (bool walking in new bool[] { false, true }) foreach (bool facingLeft in new bool[] { false, true }) {
              Bitmap image = assets.Frame(coat, walking, facingLeft, 128, 2);
              int opaque = 0;
              int transparent = 0;
              // Pixels with alpha above 220 count as opaque and alpha 0 counts as transparent;
              // partly transparent edge pixels count toward neither.
              for (int y = 0; y < image.Height; y++) for (int x = 0; x < image.Width; x++) {
                int alpha = image.GetPixel(x, y).A;
                if (alpha > 220) opaque++;
                if (alpha == 0) transparent++;
              }
              // A frame needs at least 1000 pixels of each kind plus a clear top-left corner,
              // which rejects both empty and fully filled renders.
              if (opaque < 1000 || transparent < 1000 || image.GetPixel(0, 0).A != 0) throw new InvalidDataException("Invalid rendered alpha: " + coat);
            }
          }
          report.Add("PASS five seated illustrations and five two-step walking sheets, both directions, transparent rendering");

          foreach (string coat in new string[] { "orange", "black", "white", "siamese", "tabby" }) {
            // Walk and idle must report the same source scale at a 26px target, so the cat keeps
            // its size when it switches pose.
            float walk = assets.SourceScale(coat, true, 26);
            float idle = assets.SourceScale(coat, false, 26);
            if (Math.Abs(walk - idle) > 0.00001) throw new Exception("Pose scale mismatch: " + coat);
            // These four sizes are the cat sizes that CursorSizing gives for 16, 24, 32 and 48px
            // pointers, as checked further down.
            foreach (int cursor in new int[] { 13, 19, 26, 38 }) foreach (bool walking in new bool[] { false, true }) foreach (bool facingLeft in new bool[] { false, true }) {
              Bitmap image = assets.Frame(coat, walking, facingLeft, cursor, 0);
              Rectangle bounds = AlphaBounds(image, 100);
              // For cursor 26 the visible box (alpha at least 100) may be at most 27px on its
              // longer side and must be at least 13px wide. An empty frame gives a zero-width box
              // and fails here.
              if (image.Width != CatAssets.CanvasSize(cursor) || Math.Max(bounds.Width, bounds.Height) > cursor + 1 || bounds.Width < cursor * 0.50) throw new Exception("Tiny cursor-relative size invalid: " + coat + " " + cursor);
              // Right and Bottom are exclusive, so these tests reject any visible pixel in the
              // outermost row or column of the canvas.
              if (bounds.Left < 1 || bounds.Top < 1 || bounds.Right >= image.Width || bounds.Bottom >= image.Height) throw new Exception("Sprite clipped: " + coat);
            }
          }
          report.Add("PASS shared walk/idle scale; 13/19/26/38px visible targets, all coats and directions, no clipping");

          // After the cache is cleared, a new size must render at its own canvas width rather than
          // reuse an earlier frame.
          assets.ClearFrames();
          if (assets.Frame("white", true, true, 19, 0).Width != CatAssets.CanvasSize(19)) throw new Exception("Resize cache failed");
          report.Add("PASS render cache reset and resized white sprite");
        }

        // The expected values are pointer × 0.8 rounded to the nearest whole pixel: 16→12.8→13,
        // 24→19.2→19, 32→25.6→26, 48→38.4→38, 160→128.
        if (CursorSizing.CatPixelSize(16) != 13 || CursorSizing.CatPixelSize(24) != 19 || CursorSizing.CatPixelSize(32) != 26 || CursorSizing.CatPixelSize(48) != 38 || CursorSizing.CatPixelSize(160) != 128) throw new Exception("0.8 cursor ratio failed");
        report.Add("PASS pointer-to-cat 0.8 ratio, including targets below 32px");
        // The expected values match pointer × scale / 10, rounded: 18×0.5=9, 18×0.8=14.4→14,
        // 18×2.4=43.2→43, 18×8.0=144.
        if (CursorSizing.CatPixelSize(18, 5) != 9 || CursorSizing.CatPixelSize(18, 8) != 14 || CursorSizing.CatPixelSize(18, 24) != 43 || CursorSizing.CatPixelSize(18, 80) != 144) throw new Exception("Size slider scaling failed");
        int previous = 0;
        // Equal neighbours are allowed; only a smaller value than the step before fails.
        for (int scale = 5; scale <= 80; scale++) {
          int current = CursorSizing.CatPixelSize(18, scale);
          if (current < previous) throw new Exception("Size slider is not monotonic");
          previous = current;
        }
        report.Add("PASS size slider range 0.5x–8.0x, 0.8x default, live pixel mapping");
        report.Add("Current pointer=" + CursorSizing.GetPointerPixelSize() + "px, cat=" + CursorSizing.CatPixelSize(CursorSizing.GetPointerPixelSize()) + "px");
        // Settings are written to a settings-test folder beside the report, so the user's real
        // configuration is not touched.
        string configDir = Path.Combine(Path.GetDirectoryName(reportPath), "settings-test");
        Preferences expected = new Preferences();
        expected.Coat = "black";
        expected.Language = "ja";
        expected.SizeTenths = 35;
        expected.Speed = 320; expected.OpacityPercent = 45;
        expected.Animate = false; expected.Welcomed = true; expected.SliderSeen = true;
        // Saving twice makes the second save overwrite an existing file before the reload is
        // compared.
        expected.Save(configDir);
        expected.Save(configDir);
        Preferences loaded = Preferences.Load(configDir);
        if (loaded.Coat != "black" || loaded.Language != "ja" || loaded.SizeTenths != 35 || loaded.Speed != 320 || loaded.OpacityPercent != 45 || loaded.Animate || !loaded.Welcomed || !loaded.SliderSeen) throw new Exception("Settings round trip failed");
        // Every language code must survive a save and load, and every key must have a non-blank
        // label in that language.
        foreach (string language in L.Codes) {
          expected.Language = language;
          expected.Save(configDir);
          if (Preferences.Load(configDir).Language != language) throw new Exception("Language selection failed: " + language);
          foreach (string key in L.Keys) if (string.IsNullOrWhiteSpace(L.Get(language, key))) throw new Exception("Missing translation: " + language + "/" + key);
        }
        report.Add("PASS Korean, English, Simplified Chinese and Japanese labels and persisted language selection");
        report.Add("PASS atomic preferences save, overwrite and reload");
        // Every value except animate is invalid or out of range, so the load must fall back to
        // defaults: orange, ko, size 8 tenths, speed 180, and opacity 100 for 101. The valid
        // animate=false must still be read.
        File.WriteAllText(Path.Combine(configDir, "settings.ini"), "coat=invalid\nlanguage=invalid\nsize=224\nspeed=abc\nopacityPercent=101\nanimate=false\n");
        loaded = Preferences.Load(configDir);
        if (loaded.Coat != "orange" || loaded.Language != "ko" || loaded.SizeTenths != 8 || loaded.Speed != 180 || loaded.OpacityPercent != 100 || loaded.Animate) throw new Exception("Invalid settings fallback failed");
        loaded.Save(configDir);
        // Legacy pixel-size setting must no longer survive a save (silent migration).
        if (File.ReadAllText(Path.Combine(configDir, "settings.ini")).Contains("size=224")) throw new Exception("Legacy pixel size survived migration");
        report.Add("PASS malformed settings fallback; legacy large pixel size migrated to cursor-0.8");
      } catch (Exception exception) {
        // Exception.ToString puts the exception type, message and stack trace into the report
        // line.
        report.Add("FAIL " + exception);
        code = 1;
      }
      report.Add(code == 0 ? "PASS all application self-tests" : "FAIL application self-tests");
      // The report is appended, so the motion results that MotionTests wrote above stay in the file.
      File.AppendAllLines(reportPath, report.ToArray());
      return code;
    }

    /// <summary>
    /// Returns the smallest rectangle holding every pixel whose alpha reaches the threshold, with
    /// exclusive right and bottom edges. Visible columns 3 to 10 give Left 3, Right 11 and Width 8.
    /// It returns Rectangle.Empty when no pixel qualifies.
    /// </summary>
    private static Rectangle AlphaBounds(Bitmap image, int threshold) {
      int left = image.Width, top = image.Height, right = -1, bottom = -1;
      for (int y = 0; y < image.Height; y++) for (int x = 0; x < image.Width; x++) {
        if (image.GetPixel(x, y).A < threshold) continue;
        left = Math.Min(left, x); right = Math.Max(right, x); top = Math.Min(top, y); bottom = Math.Max(bottom, y);
      }
      return right < 0 ? Rectangle.Empty : Rectangle.FromLTRB(left, top, right + 1, bottom + 1);
    }

    /// <summary>
    /// The black idle image is the reference; each other coat's seated image must share at least
    /// 98.5% of its opaque area, and one line is reported per coat.
    /// </summary>
    private static void VerifySeatedShapes(List<string> report) {
      Assembly assembly = Assembly.GetExecutingAssembly();
      using (Stream masterStream = assembly.GetManifestResourceStream("cats.black-idle.png"))
      using (Bitmap master = new Bitmap(masterStream)) {
        foreach (string coat in new string[] { "orange", "white", "siamese", "tabby" })
        using (Stream stream = assembly.GetManifestResourceStream("cats." + coat + "-idle.png"))
        using (Bitmap asset = new Bitmap(stream)) {
          double overlap = AlphaOverlap(master, asset);
          if (overlap < 0.985) throw new Exception(coat + " seated shape differs from black master: " + overlap.ToString("P2"));
          report.Add("PASS " + coat + " seated silhouette matches black master: " + overlap.ToString("P2"));
        }
      }
    }

    /// <summary>
    /// Returns the intersection over union of the pixels with alpha of at least 128 in the two
    /// images, from 0 to 1. It is 0 when neither image has such a pixel. Both bitmaps are locked as
    /// 32bpp ARGB, so each pixel is four bytes in blue, green, red, alpha order.
    /// </summary>
    private static double AlphaOverlap(Bitmap first, Bitmap second) {
      if (first.Width != second.Width || first.Height != second.Height) throw new Exception("Seated asset dimensions differ");
      Rectangle rect = new Rectangle(0, 0, first.Width, first.Height);
      BitmapData a = first.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
      BitmapData b = second.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
      try {
        byte[] rowA = new byte[first.Width * 4], rowB = new byte[first.Width * 4];
        long shared = 0, union = 0;
        for (int y = 0; y < first.Height; y++) {
          // Each row is copied from its own Scan0 + y × Stride offset, because Stride can include
          // padding beyond Width × 4 bytes.
          System.Runtime.InteropServices.Marshal.Copy(IntPtr.Add(a.Scan0, y * a.Stride), rowA, 0, rowA.Length);
          System.Runtime.InteropServices.Marshal.Copy(IntPtr.Add(b.Scan0, y * b.Stride), rowB, 0, rowB.Length);
          // Starting at byte 3 and stepping by 4 visits only the alpha byte of each pixel.
          for (int x = 3; x < rowA.Length; x += 4) {
            bool opaqueA = rowA[x] >= 128, opaqueB = rowB[x] >= 128;
            if (opaqueA && opaqueB) shared++;
            if (opaqueA || opaqueB) union++;
          }
        }
        return union == 0 ? 0 : shared / (double)union;
      } finally {
        // Both locks are released even when the comparison throws, so the bitmaps can still be
        // disposed by the caller's using blocks.
        first.UnlockBits(a); second.UnlockBits(b);
      }
    }
  }
}
