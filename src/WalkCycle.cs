using System;

namespace CursorCat
{
    /// <summary>
    /// Picks the walking pose, 0 or 1. The poses alternate while the cat walks with animation on;
    /// otherwise the first pose is held.
    /// </summary>
    internal sealed class WalkCycle
    {
        // Each pose shows for 0.15 s, so a full stride takes 0.3 s.
        private const double PoseSeconds = 0.15;
        private double time;

        public int Advance(bool moving, bool animate, double elapsed)
        {
            if (!moving || !animate)
            {
                time = 0;
                return 0;
            }
            // Only a real, positive elapsed time advances the stride; it wraps after both poses.
            if (elapsed > 0 && !double.IsInfinity(elapsed)) time = (time + elapsed) % (2 * PoseSeconds);
            return time < PoseSeconds ? 0 : 1;
        }
    }
}
