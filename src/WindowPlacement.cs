using System;
using System.Drawing;

namespace EasyCapture
{
    /// <summary>One reading of the renderer's and the capture source's counters; -1 = not available.</summary>
    internal struct StatsSample
    {
        public long Ticks;
        public long Drawn;
        public long RendererDropped;
        public long Delivered;
        public long CaptureDropped;
    }

    internal static class WindowPlacement
    {
        // WM_SIZING edges (WMSZ_*)
        const int Left = 1, Right = 2, Top = 3, TopLeft = 4, TopRight = 5, Bottom = 6, BottomLeft = 7, BottomRight = 8;

        /// <summary>
        /// Corrects a WM_SIZING rectangle so that the video area (the window less extraW and
        /// extraH) keeps the aspect ratio. The dragged edge decides which side follows, and the
        /// opposite edge stays where it is.
        /// </summary>
        public static Rectangle KeepAspect(Rectangle bounds, int wmszEdge, double aspect, int extraW, int extraH, Size min)
        {
            if (aspect <= 0 || double.IsNaN(aspect) || double.IsInfinity(aspect)) return bounds;
            int w = bounds.Width, h = bounds.Height;
            // Dragging the top or bottom edge alone sets the height; every other edge sets the width.
            if (wmszEdge == Top || wmszEdge == Bottom)
                w = WidthFor(h, aspect, extraW, extraH);
            else
                h = HeightFor(w, aspect, extraW, extraH);
            if (w < min.Width) { w = min.Width; h = HeightFor(w, aspect, extraW, extraH); }
            if (h < min.Height) { h = min.Height; w = WidthFor(h, aspect, extraW, extraH); }
            bool movesLeft = wmszEdge == Left || wmszEdge == TopLeft || wmszEdge == BottomLeft;
            bool movesTop = wmszEdge == Top || wmszEdge == TopLeft || wmszEdge == TopRight;
            int x = movesLeft ? bounds.Right - w : bounds.Left;
            int y = movesTop ? bounds.Bottom - h : bounds.Top;
            return new Rectangle(x, y, w, h);
        }

        static int HeightFor(int w, double aspect, int extraW, int extraH)
        {
            return (int)Math.Round(Math.Max(0, w - extraW) / aspect) + extraH;
        }

        static int WidthFor(int h, double aspect, int extraW, int extraH)
        {
            return (int)Math.Round(Math.Max(0, h - extraH) * aspect) + extraW;
        }

        /// <summary>
        /// Returns r unchanged when at least minVisible pixels of it (each way, or all of it when
        /// smaller) lie on one of the screens; otherwise r is moved, and shrunk if needed, inside
        /// fallback.
        /// </summary>
        public static Rectangle EnsureVisible(Rectangle r, Rectangle[] screens, Rectangle fallback, int minVisible)
        {
            foreach (Rectangle s in screens ?? new Rectangle[0])
            {
                Rectangle i = Rectangle.Intersect(r, s);
                if (i.Width >= Math.Min(minVisible, r.Width) && i.Height >= Math.Min(minVisible, r.Height) && !i.IsEmpty)
                    return r;
            }
            int w = Math.Min(r.Width, fallback.Width), h = Math.Min(r.Height, fallback.Height);
            int x = Math.Max(fallback.Left, Math.Min(r.X, fallback.Right - w));
            int y = Math.Max(fallback.Top, Math.Min(r.Y, fallback.Bottom - h));
            return new Rectangle(x, y, w, h);
        }
    }
}
