/*
 * Builds, in code, a static page of two labels telling of a Windows client and that rich-text
 * diaries edited on Android are saved as plain text.
 */
using Xamarin.Forms;

namespace ElveNia.Pages
{
    /// <summary>
    /// 其他客户端
    /// </summary>
    public class OtherPage : ContentPage
    {
        public OtherPage()
        {
            Title = "其他客户端";
            Content = new StackLayout
            {
                Children =
                {
                    new Label { Text = "映天日记 Windows 客户端" },
                    new Label { Text = "支持富文本日记的编辑，安卓端编辑富文本日记时会以纯文本保存。" },
                }
            };
        }
    }
}
