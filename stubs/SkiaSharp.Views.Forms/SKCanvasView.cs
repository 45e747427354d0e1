// Stands in for the SkiaSharp.Views.Forms package, which no registry here serves.
// Only what the app uses: SKCanvasView (PaintSurface, InvalidateSurface), its event args,
// and Color.ToSKColor(). The canvas draws into a raster surface whose image can be saved as PNG.
using System;
using System.IO;
using Xamarin.Forms;

namespace SkiaSharp.Views.Forms
{
    public class SKPaintSurfaceEventArgs : EventArgs
    {
        public SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info)
        {
            Surface = surface;
            Info = info;
        }

        public SKSurface Surface { get; }

        public SKImageInfo Info { get; }
    }

    public class SKCanvasView : View
    {
        public event EventHandler<SKPaintSurfaceEventArgs> PaintSurface;

        // The image drawn by the last InvalidateSurface, or null if nothing was drawn yet.
        private SKImage lastImage;

        public void InvalidateSurface()
        {
            int width = (int)Math.Round(Width > 0 ? Width : WidthRequest);
            int height = (int)Math.Round(Height > 0 ? Height : HeightRequest);
            if (width <= 0 || height <= 0)
                return;

            var info = new SKImageInfo(width, height);
            using (var surface = SKSurface.Create(info))
            {
                PaintSurface?.Invoke(this, new SKPaintSurfaceEventArgs(surface, info));
                surface.Canvas.Flush();
                lastImage?.Dispose();
                lastImage = surface.Snapshot();
            }
        }

        // Writes the last drawn image to path as PNG and returns the full path, or null if nothing was drawn.
        public string SaveSnapshot(string path)
        {
            if (lastImage == null)
                return null;
            using (var data = lastImage.Encode(SKEncodedImageFormat.Png, 100))
            using (var file = File.Create(path))
                data.SaveTo(file);
            return Path.GetFullPath(path);
        }
    }

    public static class Extensions
    {
        public static SKColor ToSKColor(this Color color)
        {
            return new SKColor((byte)(color.R * 255), (byte)(color.G * 255), (byte)(color.B * 255), (byte)(color.A * 255));
        }
    }
}
