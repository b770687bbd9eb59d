/*
 * Maps between points in an Image control and pixel coordinates in its BitmapImage, using uniform
 * scaling with the image centred in the control. Each method recomputes the same scale, which is
 * the smaller of the width and height ratios, and the same centring offsets. The inputs are the
 * control's actual size and the bitmap's pixel size, so the results are meaningful only after
 * layout has run and the bitmap has loaded.
 */
using System;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;

namespace lc4.Views.Utils;

public static class ImageCoordinateUtil
{
    public static Point? ImageToSource(Microsoft.UI.Xaml.Controls.Image image, Point imagePoint)
    {
        var src = image.Source as BitmapImage;
        if (src == null)
            return null;

        double controlWidth = image.ActualWidth;
        double controlHeight = image.ActualHeight;
        double imageWidth = src.PixelWidth;
        double imageHeight = src.PixelHeight;

        if (controlWidth <= 0 || controlHeight <= 0 || imageWidth <= 0 || imageHeight <= 0)
            return null;

        // Example: a 400×300 control showing an 800×400 bitmap gives scale=min(0.5, 0.75)=0.5, a
        // displayed size of 400×200 and offsetY=50.
        var scale = Math.Min(controlWidth / imageWidth, controlHeight / imageHeight);
        var displayedWidth = imageWidth * scale;
        var displayedHeight = imageHeight * scale;

        var offsetX = (controlWidth - displayedWidth) / 2;
        var offsetY = (controlHeight - displayedHeight) / 2;

        // Points in the empty bands beside or around the displayed image return null; points
        // exactly on its edges are accepted.
        if (imagePoint.X < offsetX ||
            imagePoint.X > offsetX + displayedWidth ||
            imagePoint.Y < offsetY ||
            imagePoint.Y > offsetY + displayedHeight)
        {
            return null;
        }

        // Continuing the example, the control point (200,150) maps to the bitmap pixel (400,200).
        var imageX = (imagePoint.X - offsetX) / scale;
        var imageY = (imagePoint.Y - offsetY) / scale;

        return new Point(imageX, imageY);
    }

    public static Point SourceToImage(Microsoft.UI.Xaml.Controls.Image image, Point sourcePoint)
    {
        // Unlike ImageToSource, a missing or non-bitmap source throws here instead of returning
        // null.
        var src = image.Source as BitmapImage
            ?? throw new InvalidOperationException("Image.Source must be a BitmapImage.");

        double controlWidth = image.ActualWidth;
        double controlHeight = image.ActualHeight;
        double imageWidth = src.PixelWidth;
        double imageHeight = src.PixelHeight;

        if (controlWidth <= 0 || controlHeight <= 0 || imageWidth <= 0 || imageHeight <= 0)
            return default;

        var scale = Math.Min(controlWidth / imageWidth, controlHeight / imageHeight);
        var displayedWidth = imageWidth * scale;
        var displayedHeight = imageHeight * scale;

        var offsetX = (controlWidth - displayedWidth) / 2;
        var offsetY = (controlHeight - displayedHeight) / 2;

        // There is no bounds check, so source points outside the bitmap map to control points
        // outside the displayed rect.
        var controlPointX = offsetX + sourcePoint.X * scale;
        var controlPointY = offsetY + sourcePoint.Y * scale;

        return new Point(controlPointX, controlPointY);
    }

    public static Rect GetDisplayedImageRect(Microsoft.UI.Xaml.Controls.Image image)
    {
        var src = image.Source as BitmapImage;
        // Without a bitmap source, this returns an empty rect at (0,0).
        if (src == null)
            return default;

        double controlWidth = image.ActualWidth;
        double controlHeight = image.ActualHeight;
        double imageWidth = src.PixelWidth;
        double imageHeight = src.PixelHeight;

        if (controlWidth <= 0 || controlHeight <= 0 || imageWidth <= 0 || imageHeight <= 0)
            return default;

        var scale = Math.Min(controlWidth / imageWidth, controlHeight / imageHeight);

        var displayedWidth = imageWidth * scale;
        var displayedHeight = imageHeight * scale;

        var offsetX = (controlWidth - displayedWidth) / 2;
        var offsetY = (controlHeight - displayedHeight) / 2;

        return new Rect(offsetX, offsetY, displayedWidth, displayedHeight);
    }

    public static Point GetDisplayedImageBottomRight(Microsoft.UI.Xaml.Controls.Image image)
    {
        // When the rect is the default, this returns (0,0).
        var rect = GetDisplayedImageRect(image);
        return new Point(rect.X + rect.Width, rect.Y + rect.Height);
    }
}
