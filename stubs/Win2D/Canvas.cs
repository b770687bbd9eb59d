// Stand-in for Win2D's Microsoft.Graphics.Canvas types (package not served): a device handle,
// bitmaps decoded with Windows.Graphics.Imaging, and a drawing session that records what to draw
// for CanvasControl.
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using Windows.UI;

namespace Microsoft.Graphics.Canvas;

public interface ICanvasResourceCreator
{
    CanvasDevice Device { get; }
}

public interface ICanvasImage : IDisposable
{
}

public sealed class CanvasDevice : ICanvasResourceCreator, IDisposable
{
    private static readonly Lazy<CanvasDevice> _shared = new(() => new CanvasDevice());

    public static CanvasDevice GetSharedDevice() => _shared.Value;

    public CanvasDevice Device => this;

    public void Dispose() { }
}

/// <summary>A decoded image (BGRA8, premultiplied alpha, 96 DPI so DIPs equal pixels).</summary>
public sealed class CanvasBitmap : ICanvasImage
{
    public SoftwareBitmap SoftwareBitmap { get; }

    private CanvasBitmap(SoftwareBitmap bitmap) => SoftwareBitmap = bitmap;

    public static IAsyncOperation<CanvasBitmap> LoadAsync(ICanvasResourceCreator resourceCreator, IRandomAccessStream stream) =>
        AsyncInfo.Run(async _ =>
        {
            var decoder = await BitmapDecoder.CreateAsync(stream);
            var bitmap = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
            return new CanvasBitmap(bitmap);
        });

    public BitmapSize SizeInPixels => new() { Width = (uint)SoftwareBitmap.PixelWidth, Height = (uint)SoftwareBitmap.PixelHeight };
    public Size Size => new(SoftwareBitmap.PixelWidth, SoftwareBitmap.PixelHeight);
    public Rect Bounds => new(0, 0, SoftwareBitmap.PixelWidth, SoftwareBitmap.PixelHeight);

    public void Dispose() => SoftwareBitmap.Dispose();
}

/// <summary>
/// Records one frame's drawing: the clear colour and the image with its destination rectangle
/// (the whole source bitmap is drawn; callers pass its Bounds).
/// </summary>
public sealed class CanvasDrawingSession : IDisposable
{
    public Color? ClearedColor { get; private set; }
    public CanvasBitmap? Image { get; private set; }
    public Rect DestinationRect { get; private set; }

    public void Clear(Color color)
    {
        ClearedColor = color;
        Image = null;
    }

    public void DrawImage(ICanvasImage image, Rect destinationRectangle, Rect sourceRectangle)
    {
        Image = image as CanvasBitmap;
        DestinationRect = destinationRectangle;
    }

    public void Dispose() { }
}
