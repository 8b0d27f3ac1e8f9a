using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Interop;
using Stash.Core;

namespace Stash.Ui;

/// <summary>
/// The notification area icon, which is the only place Stash has when it is not on
/// screen. It shows capture being on, being off, the paste queue collecting and
/// capture being paused.
/// </summary>
public sealed class TrayIcons : IDisposable
{
    /// <summary>
    /// These values index _icons, so they must stay 0 to 3 to match its length of 4.
    /// </summary>
    public const int Recording = 0, Paused = 1, Collecting = 2, Stopped = 3;


    private readonly Bitmap _base;
    private readonly Icon[] _icons = new Icon[4];


    public TrayIcons()
    {
        /// Our own icon at 32 pixels, rather than the 16 pixel default the framework scales up.
        try
        {
            using var own = Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? SystemIcons.Application;
            _base = new Icon(own, 32, 32).ToBitmap();
        }
        catch { _base = SystemIcons.Application.ToBitmap(); }
    }


    /// <summary>
    /// Each icon is built on first request and cached. A state outside 0 to 3 throws
    /// IndexOutOfRangeException.
    /// </summary>
    public Icon Get(int state) => _icons[state] ??= Make(state);


    private Icon Make(int state)
    {
        using var bmp = new Bitmap(32, 32, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bmp))
        {
            g.SmoothingMode = SmoothingMode.HighQuality;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.Clear(Color.Transparent);

            var full = new Rectangle(0, 0, 32, 32);

            /// Capture off: the same glyph, greyed. Greyscale alone is easy to miss in a
            /// tray of coloured icons, so it is also partly transparent.
            if (state == Stopped)
            {
                // Rows weight source red, green and blue into grey; alpha is scaled to 0.55, so an
                // opaque pixel ends near 140.
                var grey = new System.Drawing.Imaging.ColorMatrix(
                [
                    [0.30f, 0.30f, 0.30f, 0, 0],
                    [0.59f, 0.59f, 0.59f, 0, 0],
                    [0.11f, 0.11f, 0.11f, 0, 0],
                    [0, 0, 0, .55f, 0],
                    [0, 0, 0, 0, 1],
                ]);

                using var attr = new System.Drawing.Imaging.ImageAttributes();
                attr.SetColorMatrix(grey);
                g.DrawImage(_base, full, 0, 0, 32, 32, GraphicsUnit.Pixel, attr);
            }
            else g.DrawImage(_base, full);

            /// A badge for the two transient states, bottom right.
            if (state is Paused or Collecting)
            {
                using var backing = new SolidBrush(state == Paused
                    ? Color.FromArgb(32, 34, 43)
                    : Color.FromArgb(31, 168, 92));

                using var ring = new Pen(Color.White, 2);
                g.FillEllipse(backing, 13, 13, 18, 18);
                g.DrawEllipse(ring, 13, 13, 18, 18);

                if (state == Paused)
                {
                    using var bar = new SolidBrush(Color.FromArgb(255, 192, 77));
                    g.FillRectangle(bar, 18.5f, 17.5f, 3, 9);
                    g.FillRectangle(bar, 23.5f, 17.5f, 3, 9);
                }
            }
        }

        nint handle = bmp.GetHicon();
        // Icon.FromHandle does not take ownership of the handle, so a clone that owns its own copy
        // is returned and the GetHicon handle is destroyed here; otherwise every icon made would
        // leak a GDI handle.
        try { return (Icon)Icon.FromHandle(handle).Clone(); }
        finally { Native.DestroyIcon(handle); }
    }


    public void Dispose()
    {
        // States never requested are still null.
        foreach (var i in _icons) i?.Dispose();
        _base.Dispose();
    }
}
