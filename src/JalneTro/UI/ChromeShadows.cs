namespace Allelin;

internal static class ChromeShadows
{
    public static void Draw(
        System.Drawing.Graphics g,
        System.Drawing.RectangleF r,
        float radius,
        System.Drawing.Color color,
        float blur,
        float offsetY)
    {
        if (color.A == 0 || r.Width <= 0 || r.Height <= 0)
        {
            return;
        }

        // Antialiasing is switched on for the rings and the caller's mode is
        // restored afterwards.
        var previous = g.SmoothingMode;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

        // About one ring per pixel of blur, at most 12.
        int iterations = System.Math.Clamp((int)System.Math.Ceiling(blur), 1, 12);

        // The rings overlap at the center, so each carries an equal share of
        // the color's alpha: iterations + 1 layers.
        int layerAlpha = System.Math.Max(
            1,
            (int)System.Math.Round((double)color.A / (iterations + 1)));

        for (int i = iterations; i >= 0; i--)
        {
            // Each ring grows by its share of the full blur.
            float grow = blur * i / iterations;

            var ring = new System.Drawing.RectangleF(
                r.X,
                r.Y + offsetY,
                r.Width,
                r.Height);

            ring = System.Drawing.RectangleF.Inflate(ring, grow, grow);

            using var path = Chrome.RoundedRect(ring, radius + grow);
            using var fill = new System.Drawing.SolidBrush(
                System.Drawing.Color.FromArgb(layerAlpha, color));

            g.FillPath(fill, path);
        }

        g.SmoothingMode = previous;
    }
}
