/*
 * Shrinks image bytes into a 132 by 132 head image, re-encoding it as JPEG until it fits within 10
 * KB.
 */
using Plugin.ImageEdit;
using Plugin.ImageEdit.Abstractions;
using System;
using System.Threading.Tasks;

namespace ElveNia.Helpers
{
    class ImageHelper
    {
        public async static Task<byte[]> GetHeadImage(byte[] imageByteArray)
        {

            IEditableImage editableImage = await CrossImageEdit.Current.CreateImageAsync(imageByteArray);
            editableImage.Resize(132, 132);

            // Tries quality 100, 50, 25, 12, 6, 3 and 1, and returns null if none fits.
            int i = 100;
            do
            {
                var jpeg = editableImage.ToJpeg(i);
                i /= 2;
                if (jpeg.Length <= 10 * 1024)
                {
                    return jpeg;
                }
            } while (i >= 1);

            return null;
        }
    }
}
