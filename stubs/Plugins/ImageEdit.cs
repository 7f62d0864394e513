// Stand-in of the Plugin.ImageEdit package: decodes, resizes and encodes JPEG for real with SkiaSharp.
using System;
using System.IO;
using System.Threading.Tasks;
using Plugin.ImageEdit.Abstractions;
using SkiaSharp;

namespace Plugin.ImageEdit.Abstractions
{
    public interface IImageEdit
    {
        Task<IEditableImage> CreateImageAsync(byte[] imageArray);
    }

    /// <summary>
    /// Only Resize and ToJpeg are declared here. The package's editable image also offers cropping,
    /// rotation and PNG output.
    /// </summary>
    public interface IEditableImage
    {
        void Resize(int width, int height);
        byte[] ToJpeg(float quality);
    }
}

namespace Plugin.ImageEdit
{
    public static class CrossImageEdit
    {
        public static IImageEdit Current { get; } = new SkiaImageEdit();
    }

    class SkiaImageEdit : IImageEdit
    {
        public Task<IEditableImage> CreateImageAsync(byte[] imageArray)
        {
            return Task.Run<IEditableImage>(() =>
            {
                SKImage image = SKImage.FromEncodedData(imageArray);
                if (image == null)
                {
                    throw new InvalidDataException("Not a picture SkiaSharp can decode.");
                }
                return new SkiaEditableImage(image);
            });
        }
    }

    class SkiaEditableImage : IEditableImage
    {
        SKImage image;

        public SkiaEditableImage(SKImage image)
        {
            this.image = image;
        }

        public void Resize(int width, int height)
        {
            var info = new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul);
            using (var surface = SKSurface.Create(info))
            using (var paint = new SKPaint())
            {
                // Mipmaps keep a big downscale smooth; linear filtering between levels.
                var sampling = new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear);
                surface.Canvas.Clear(SKColors.Transparent);
                surface.Canvas.DrawImage(image, SKRect.Create(width, height), sampling, paint);
                var old = image;
                image = surface.Snapshot();
                old.Dispose();
            }
        }

        public byte[] ToJpeg(float quality)
        {
            using (var data = image.Encode(SKEncodedImageFormat.Jpeg, (int)quality))
            {
                return data.ToArray();
            }
        }
    }
}
