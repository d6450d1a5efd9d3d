// Stand-in for the SkiaSharp.Views.WPF package (SKElement) and its SKPaintSurfaceEventArgs from
// SkiaSharp.Views.Desktop, which the package registry here does not serve. It holds only what
// StillEditorWindow uses: an element that lets its PaintSurface handler draw with SkiaSharp.
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SkiaSharp.Views.Desktop;

namespace SkiaSharp.Views.Desktop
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
}

namespace SkiaSharp.Views.WPF
{
    public class SKElement : FrameworkElement
    {
        public event EventHandler<SKPaintSurfaceEventArgs>? PaintSurface;

        protected override void OnRender(DrawingContext drawingContext)
        {
            int width = (int)ActualWidth;
            int height = (int)ActualHeight;
            if (width <= 0 || height <= 0) return;

            // Pbgra32 and Bgra8888/Premul lay out pixels alike, so Skia draws straight into the
            // bitmap's back buffer.
            var bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Pbgra32, null);
            var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
            bitmap.Lock();
            using (var surface = SKSurface.Create(info, bitmap.BackBuffer, bitmap.BackBufferStride))
                PaintSurface?.Invoke(this, new SKPaintSurfaceEventArgs(surface, info));
            bitmap.AddDirtyRect(new Int32Rect(0, 0, width, height));
            bitmap.Unlock();
            drawingContext.DrawImage(bitmap, new Rect(0, 0, width, height));
        }
    }
}
