// Stand-in of the Stormlion.ImageCropper package: camera and gallery both stand in by the picture
// file named in setting ELVENIA_PHOTO; its centre is cropped to AspectRatioX:AspectRatioY with
// SkiaSharp (the oval shape is only the phone's on-screen guide) and the crop's file handed to Success.
using System;
using System.IO;
using System.Threading.Tasks;
using SkiaSharp;
using Xamarin.Forms;

namespace Stormlion.ImageCropper
{
    public class ImageCropper
    {
        public enum CropShapeType
        {
            Rectangle,
            Oval
        }

        public int AspectRatioX { get; set; }
        public int AspectRatioY { get; set; }
        public CropShapeType CropShape { get; set; }
        public string PageTitle { get; set; }
        public string PhotoLibraryTitle { get; set; }
        public string TakePhotoTitle { get; set; }
        public string SelectSourceTitle { get; set; }
        public Action<string> Success { get; set; }

        public async void Show(Page page)
        {
            string action = await page.DisplayActionSheet(SelectSourceTitle, "取消", null, TakePhotoTitle, PhotoLibraryTitle);
            if (action == null || (action != TakePhotoTitle && action != PhotoLibraryTitle))
            {
                return;
            }
            string photo = Environment.GetEnvironmentVariable("ELVENIA_PHOTO");
            if (string.IsNullOrEmpty(photo) || !File.Exists(photo))
            {
                return;
            }
            string cropped = await Task.Run(() => CropCentre(photo, AspectRatioX, AspectRatioY));
            if (cropped != null)
            {
                Success?.Invoke(cropped);
            }
        }

        // Crops the centre of the picture to x:y and writes it to a temporary file; null when it is not a picture.
        static string CropCentre(string path, int x, int y)
        {
            using (var bitmap = SKBitmap.Decode(path))
            using (var subset = new SKBitmap())
            {
                if (bitmap == null)
                {
                    return null;
                }
                int w = bitmap.Width, h = bitmap.Height;
                int cw = Math.Min(w, h * x / y), ch = Math.Min(h, w * y / x);
                bitmap.ExtractSubset(subset, SKRectI.Create((w - cw) / 2, (h - ch) / 2, cw, ch));
                using (var data = SKImage.FromBitmap(subset).Encode(SKEncodedImageFormat.Png, 100))
                {
                    string file = Path.Combine(Path.GetTempPath(), "elvenia-crop-" + Guid.NewGuid().ToString("N") + ".png");
                    File.WriteAllBytes(file, data.ToArray());
                    return file;
                }
            }
        }
    }
}
