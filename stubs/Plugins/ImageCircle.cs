// Stand-in of ImageCircle.Forms.Plugin: CircleImage, an Image (shown round on a phone).
using Xamarin.Forms;

namespace ImageCircle.Forms.Plugin.Abstractions
{
    public class CircleImage : Image
    {
    }
}
