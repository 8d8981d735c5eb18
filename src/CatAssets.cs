using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;

namespace CursorCat
{
    /// <summary>
    /// Renders the embedded cat pictures. Each coat has a seated picture and a walking picture
    /// that holds two poses side by side, all facing left. Frames are cached, so the same
    /// arguments give back the same Bitmap until ClearFrames.
    /// </summary>
    internal sealed class CatAssets : IDisposable
    {
        private static readonly string[] Coats = { "orange", "black", "white", "siamese", "tabby" };
        private readonly List<Bitmap> pictures = new List<Bitmap>();
        // Per coat: the seated pose, then the two walking poses, as a picture and the part of it
        // that is visible.
        private readonly Dictionary<string, Bitmap[]> poseImages = new Dictionary<string, Bitmap[]>();
        private readonly Dictionary<string, Rectangle[]> poseBounds = new Dictionary<string, Rectangle[]>();
        // The largest visible extent of any pose of a coat, so that all its poses share one scale.
        private readonly Dictionary<string, int> extents = new Dictionary<string, int>();
        private readonly Dictionary<string, Bitmap> frames = new Dictionary<string, Bitmap>();

        public CatAssets()
        {
            foreach (string coat in Coats)
            {
                Bitmap idle = Load(coat + "-idle");
                Bitmap walk = Load(coat + "-walk");
                int half = walk.Width / 2;
                Rectangle[] bounds =
                {
                    VisibleBounds(idle, new Rectangle(0, 0, idle.Width, idle.Height)),
                    VisibleBounds(walk, new Rectangle(0, 0, half, walk.Height)),
                    VisibleBounds(walk, new Rectangle(half, 0, half, walk.Height))
                };
                poseImages[coat] = new Bitmap[] { idle, walk, walk };
                poseBounds[coat] = bounds;
                int extent = 1;
                foreach (Rectangle pose in bounds) extent = Math.Max(extent, Math.Max(pose.Width, pose.Height));
                extents[coat] = extent;
            }
        }

        /// <summary>
        /// The square canvas for a cat of the given visible size: a transparent margin on every
        /// side keeps the smoothed edges inside it.
        /// </summary>
        public static int CanvasSize(int size)
        {
            return size + 2 * (2 + size / 16);
        }

        public float SourceScale(string coat, bool walking, int cursor)
        {
            return cursor / (float)extents[coat];
        }

        public Bitmap Frame(string coat, bool walking, bool facingLeft, int size, int step)
        {
            int pose = walking ? 1 + (step & 1) : 0;
            string key = coat + "/" + pose + "/" + facingLeft + "/" + size;
            Bitmap frame;
            if (frames.TryGetValue(key, out frame)) return frame;

            Rectangle source = poseBounds[coat][pose];
            float scale = SourceScale(coat, walking, size);
            float width = source.Width * scale;
            float height = source.Height * scale;
            int canvas = CanvasSize(size);
            float margin = (canvas - size) / 2f;
            frame = new Bitmap(canvas, canvas);
            using (Graphics graphics = Graphics.FromImage(frame))
            {
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                // The pictures face left; the other facing is their mirror image.
                if (!facingLeft)
                {
                    graphics.TranslateTransform(canvas, 0);
                    graphics.ScaleTransform(-1, 1);
                }
                // The pose stands centred on the floor of a size-by-size box in the middle of the
                // canvas, so switching poses keeps the feet in place.
                RectangleF target = new RectangleF(margin + (size - width) / 2f, margin + size - height, width, height);
                graphics.DrawImage(poseImages[coat][pose], target, source, GraphicsUnit.Pixel);
            }
            frames[key] = frame;
            return frame;
        }

        public void ClearFrames()
        {
            foreach (Bitmap frame in frames.Values) frame.Dispose();
            frames.Clear();
        }

        public void Dispose()
        {
            ClearFrames();
            foreach (Bitmap picture in pictures) picture.Dispose();
            pictures.Clear();
        }

        private Bitmap Load(string name)
        {
            // The copy no longer needs the resource stream, which GDI+ would otherwise keep open.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("cats." + name + ".png"))
            using (Bitmap image = new Bitmap(stream))
            {
                Bitmap copy = new Bitmap(image);
                pictures.Add(copy);
                return copy;
            }
        }

        private static Rectangle VisibleBounds(Bitmap image, Rectangle part)
        {
            int left = part.Right, top = part.Bottom, right = part.Left - 1, bottom = part.Top - 1;
            for (int y = part.Top; y < part.Bottom; y++)
            {
                for (int x = part.Left; x < part.Right; x++)
                {
                    if (image.GetPixel(x, y).A == 0) continue;
                    left = Math.Min(left, x);
                    right = Math.Max(right, x);
                    top = Math.Min(top, y);
                    bottom = Math.Max(bottom, y);
                }
            }
            return right < left ? part : Rectangle.FromLTRB(left, top, right + 1, bottom + 1);
        }
    }
}
