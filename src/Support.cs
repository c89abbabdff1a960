/*
 * Supplies shared pieces for the launcher: an exception type whose message the UI shows directly,
 * an append-only log writer, and two owner-drawn controls for the image panel and the progress
 * bar.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

internal sealed class SecurityException : Exception
{
    public SecurityException(string message) : base(message) { }
    public SecurityException(string message, Exception inner) : base(message, inner) { }
}

internal static class LauncherLog
{
    private static readonly object Sync = new object();

    /// <summary>
    /// Appends one timestamped UTF-8 line to launcher.log under LogRoot and creates the folder if
    /// needed. The lock serializes writers within this process.
    /// </summary>
    internal static void Write(string message)
    {
        try
        {
            lock (Sync)
            {
                Directory.CreateDirectory(ProductInfo.LogRoot);
                string path = Path.Combine(ProductInfo.LogRoot, "launcher.log");
                File.AppendAllText(
                    path,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + message + Environment.NewLine,
                    System.Text.Encoding.UTF8);
            }
        }
        catch
        {
            // 로그 저장 실패가 실행을 막지 않는다.
        }
    }
}

internal sealed class HeroPanel : Panel
{
    public Image HeroImage;

    public HeroPanel()
    {
        DoubleBuffered = true;
        // ResizeRedraw repaints the whole panel on resize, since the scaled image depends on the
        // panel's size.
        ResizeRedraw = true;
    }

    /// <summary>
    /// Paints a dark fill, then scales the image to cover the panel while keeping its aspect ratio,
    /// centred so the overflow is cropped evenly. For a 510×560 panel and a 1000×1000 image the
    /// scale is max(0.51, 0.56) = 0.56, which draws 560×560 at x = -25. A vertical gradient from
    /// nearly transparent to mostly opaque then darkens the lower part behind the white text.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e)
    {
        e.Graphics.Clear(Color.FromArgb(41, 25, 38));
        if (HeroImage == null)
            return;

        double scale = Math.Max(
            (double)ClientSize.Width / HeroImage.Width,
            (double)ClientSize.Height / HeroImage.Height);
        int width = (int)Math.Ceiling(HeroImage.Width * scale);
        int height = (int)Math.Ceiling(HeroImage.Height * scale);
        int x = (ClientSize.Width - width) / 2;
        int y = (ClientSize.Height - height) / 2;

        e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        e.Graphics.DrawImage(HeroImage, new Rectangle(x, y, width, height));

        using (var shade = new LinearGradientBrush(
            ClientRectangle,
            Color.FromArgb(18, 29, 17, 26),
            Color.FromArgb(205, 35, 15, 31),
            LinearGradientMode.Vertical))
        {
            e.Graphics.FillRectangle(shade, ClientRectangle);
        }
    }
}

internal sealed class PlumProgressBar : Control
{
    private int value;

    /// <summary>
    /// Every assignment is clamped to 0–100 and triggers a repaint, so callers may pass
    /// out-of-range values.
    /// </summary>
    public int Value
    {
        get { return value; }
        set
        {
            this.value = Math.Max(0, Math.Min(100, value));
            Invalidate();
        }
    }

    public PlumProgressBar()
    {
        Height = 8;
        DoubleBuffered = true;
        SetStyle(ControlStyles.ResizeRedraw, true);
    }

    /// <summary>
    /// Draws a rounded grey track, then a gradient fill in proportion to Value. At width 328 the
    /// track is 327 wide, so Value 62 fills round(327 × 0.62) = 203 pixels. Small non-zero fills
    /// are widened to at least Height so the rounded ends fit, and Value 0 draws only the track.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        var rectangle = new Rectangle(0, 0, Math.Max(1, Width - 1), Math.Max(1, Height - 1));
        using (var path = Rounded(rectangle, Height / 2))
        using (var brush = new SolidBrush(Color.FromArgb(226, 218, 223)))
            e.Graphics.FillPath(brush, path);

        int fillWidth = (int)Math.Round(rectangle.Width * (Value / 100.0));
        if (fillWidth <= 0)
            return;
        var fill = new Rectangle(0, 0, Math.Max(Height, fillWidth), rectangle.Height);
        using (var path = Rounded(fill, Height / 2))
        using (var brush = new LinearGradientBrush(
            fill,
            Color.FromArgb(122, 48, 111),
            Color.FromArgb(189, 110, 164),
            LinearGradientMode.Horizontal))
        {
            e.Graphics.FillPath(brush, path);
        }
    }

    /// <summary>
    /// Builds a closed capsule path from four quarter arcs, clockwise from the top-left. The
    /// diameter is at least 1, so a zero radius still gives usable arcs.
    /// </summary>
    private static GraphicsPath Rounded(Rectangle rectangle, int radius)
    {
        var path = new GraphicsPath();
        int diameter = Math.Max(1, radius * 2);
        path.AddArc(rectangle.Left, rectangle.Top, diameter, diameter, 180, 90);
        path.AddArc(rectangle.Right - diameter, rectangle.Top, diameter, diameter, 270, 90);
        path.AddArc(rectangle.Right - diameter, rectangle.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(rectangle.Left, rectangle.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }
}
