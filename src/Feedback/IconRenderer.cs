using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PerfectAudioshots.Infrastructure.Interop;
using PerfectAudioshots.Types;

namespace PerfectAudioshots.Feedback;

/// <summary>
/// Draws the program's marks with WPF on a 16-unit grid scaled to the requested pixel size: sound
/// bars when idle, bars in a ring while the buffer runs, and red bars, a red microphone or both
/// while recording.
/// </summary>
public static class IconRenderer
{
    private static readonly Color _red = Color.FromRgb(0xE8, 0x11, 0x23);
    private static readonly Color _dark = Color.FromRgb(0x1F, 0x1F, 0x1F);

    /// <summary>
    /// Returns a new HICON; the caller destroys it with DestroyIcon.
    /// </summary>
    public static nint CreateTrayIcon(TrayIconKind kind, int size, bool lightTaskbar)
    {
        var ink = kind is TrayIconKind.Idle or TrayIconKind.IdleBuffer ? lightTaskbar ? _dark : Colors.White : _red;
        var bitmap = Render(size, context => DrawMark(context, kind, new SolidColorBrush(ink)));
        // Icons take straight alpha, while RenderTargetBitmap holds premultiplied pixels.
        var pixels = new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0);

        var header = new NativeMethods.BitmapInfoHeader
        {
            Size = Marshal.SizeOf<NativeMethods.BitmapInfoHeader>(),
            Width = size,
            // A negative height makes the DIB top-down, the row order WPF copies in.
            Height = -size,
            Planes = 1,
            BitCount = 32,
        };
        var color = NativeMethods.CreateDIBSection(nint.Zero, ref header, 0, out var bits, nint.Zero, 0);
        if (color == nint.Zero)
            throw new InvalidOperationException("Не удалось создать значок.");
        // The colour bitmap's alpha decides transparency, so the monochrome mask stays all zero.
        var mask = NativeMethods.CreateBitmap(size, size, 1, 1, new byte[(size + 15) / 16 * 2 * size]);
        try
        {
            pixels.CopyPixels(Int32Rect.Empty, bits, size * size * 4, size * 4);
            var info = new NativeMethods.IconInfo { IsIcon = 1, Mask = mask, Color = color };
            var icon = NativeMethods.CreateIconIndirect(ref info);
            return icon != nint.Zero ? icon : throw new InvalidOperationException("Не удалось создать значок.");
        }
        finally
        {
            // CreateIconIndirect copies both bitmaps into the icon.
            NativeMethods.DeleteObject(mask);
            NativeMethods.DeleteObject(color);
        }
    }

    /// <summary>
    /// The idle mark in white on a red rounded tile, readable on a light or a dark title bar.
    /// </summary>
    public static ImageSource RenderAppIcon(int size) => Render(size, context =>
    {
        context.DrawRoundedRectangle(new SolidColorBrush(_red), null, new Rect(0, 0, 16, 16), 3.5, 3.5);
        context.PushTransform(new MatrixTransform(0.75, 0, 0, 0.75, 2, 2));
        DrawMark(context, TrayIconKind.Idle, Brushes.White);
        context.Pop();
    });

    private static RenderTargetBitmap Render(int size, Action<DrawingContext> draw)
    {
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            context.PushTransform(new ScaleTransform(size / 16.0, size / 16.0));
            draw(context);
            context.Pop();
        }
        var bitmap = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    private static void DrawMark(DrawingContext context, TrayIconKind kind, Brush brush)
    {
        switch (kind)
        {
            case TrayIconKind.IdleBuffer:
                context.DrawEllipse(null, Stroke(brush, 1.5), new Point(8, 8), 7, 7);
                DrawBars(context, brush, 1.6, (5.5, 2), (8, 5), (10.5, 2));
                break;
            case TrayIconKind.RecordingInput:
                DrawMicrophone(context, brush);
                break;
            case TrayIconKind.RecordingBoth:
                context.PushTransform(new MatrixTransform(0.75, 0, 0, 0.75, -1, 2));
                DrawMicrophone(context, brush);
                context.Pop();
                DrawBars(context, brush, 2, (11.5, 4), (14.5, 8));
                break;
            default:
                DrawBars(context, brush, 2, (2, 3), (5, 8), (8, 12), (11, 8), (14, 3));
                break;
        }
    }

    /// <summary>Vertical bars with round ends, centred on y = 8; each is (x, length).</summary>
    private static void DrawBars(DrawingContext context, Brush brush, double width, params (double X, double Length)[] bars)
    {
        var pen = Stroke(brush, width);
        foreach (var (x, length) in bars)
            context.DrawLine(pen, new Point(x, 8 - length / 2), new Point(x, 8 + length / 2));
    }

    /// <summary>A capsule on a U-shaped holder and a stand.</summary>
    private static void DrawMicrophone(DrawingContext context, Brush brush)
    {
        context.DrawRoundedRectangle(brush, null, new Rect(5.5, 1, 5, 9), 2.5, 2.5);
        context.DrawGeometry(null, Stroke(brush, 1.6), Geometry.Parse("M3,7.5 A5,5 0 0 0 13,7.5 M8,12.5 V15"));
    }

    private static Pen Stroke(Brush brush, double width) =>
        new(brush, width) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
}
