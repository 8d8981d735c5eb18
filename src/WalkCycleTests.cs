using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace CursorCat {
  internal static class WalkCycleTests {
    private static readonly string[] Coats = new string[] { "orange", "black", "white", "siamese", "tabby" };

    public static void Run(CatAssets assets, List<string> report) {
      WalkCycle cycle = new WalkCycle();
      // 100 ticks of 0.033 s cover 3.3 s, long enough that a cycle advancing regardless of these
      // flags would have changed pose.
      for (int i = 0; i < 100; i++) {
        if (cycle.Advance(false, true, 0.033) != 0) throw new Exception("A seated cat left the first pose");
        if (cycle.Advance(true, false, 0.033) != 0) throw new Exception("A walk without animation left the first pose");
      }
      report.Add("PASS walk cycle holds the first pose while seated or with animation off");

      // Both poses must show well within one 1.1 s smoke-test phase, at the fast and the slow poll.
      foreach (double tick in new double[] { 0.008, 0.033 }) {
        cycle = new WalkCycle();
        bool[] seen = new bool[2];
        int changes = 0, last = 0;
        // That is about 69 ticks at 0.008 s and 17 at 0.033 s. Counting starts from pose 0, so at
        // least two changes means the walk reached pose 1 and came back.
        for (double time = 0; time < 0.55; time += tick) {
          int step = cycle.Advance(true, true, tick);
          if (step != 0 && step != 1) throw new Exception("Walk step out of range: " + step);
          seen[step] = true;
          if (step != last) changes++;
          last = step;
        }
        if (!seen[0] || !seen[1] || changes < 2) throw new Exception("Walk cycle did not alternate at " + tick + " s ticks");
        // Stopping returns to the first pose at once, and a bad elapsed time does not advance it.
        if (cycle.Advance(false, true, tick) != 0) throw new Exception("Stopping kept a walking pose");
        if (cycle.Advance(true, true, double.NaN) != 0 || cycle.Advance(true, true, -1) != 0) throw new Exception("Invalid elapsed time advanced the walk");
      }
      report.Add("PASS walk cycle alternates both poses within half a smoke-test phase and resets on stop");

      foreach (string coat in Coats) {
        Bitmap first = assets.Frame(coat, true, true, 64, 0), second = assets.Frame(coat, true, true, 64, 1), right = assets.Frame(coat, true, false, 64, 0);
        int differing = 0, unmirrored = 0;
        for (int y = 0; y < first.Height; y++) for (int x = 0; x < first.Width; x++) {
          int alpha = first.GetPixel(x, y).A;
          // A gap of more than 128 in alpha counts only pixels that are opaque in one frame and
          // clear in the other, so soft edges are ignored.
          if (Math.Abs(alpha - second.GetPixel(x, y).A) > 128) differing++;
          if (Math.Abs(alpha - right.GetPixel(first.Width - 1 - x, y).A) > 128) unmirrored++;
        }
        if (differing < 20) throw new Exception("Walk poses are the same: " + coat);
        if (unmirrored > 0) throw new Exception("Facing right is not the mirror image of facing left: " + coat + " " + unmirrored);
      }
      report.Add("PASS two distinct walking poses for every coat, mirrored for the other facing");
    }

    public static void SavePreview(string path) {
      using (CatAssets assets = new CatAssets())
      using (Bitmap sheet = new Bitmap(560, 640))
      using (Graphics graphics = Graphics.FromImage(sheet))
      using (Font small = new Font("Segoe UI", 11f)) {
        graphics.Clear(Color.FromArgb(255, 249, 242));
        graphics.DrawString("Walking poses: step 0 and 1, facing left then right", small, Brushes.Black, 16f, 10f);
        // The sheet is a fixed 560 by 640, so five rows of four frames fit only while the canvas
        // is at most 114 wide. The last column then ends at 90 + 3 × 118 + 114 = 558.
        int frame = 96, canvas = CatAssets.CanvasSize(frame);
        for (int i = 0; i < Coats.Length; i++) {
          int y = 40 + i * (canvas + 6);
          graphics.DrawString(Coats[i], small, Brushes.Black, 8f, y + canvas / 2f);
          for (int column = 0; column < 4; column++)
            graphics.DrawImageUnscaled(assets.Frame(Coats[i], true, column < 2, frame, column % 2), 90 + column * (canvas + 4), y);
        }
        // The path needs a directory part. For a bare file name, GetDirectoryName gives an empty
        // string and CreateDirectory throws.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        sheet.Save(path, ImageFormat.Png);
      }
    }
  }
}
