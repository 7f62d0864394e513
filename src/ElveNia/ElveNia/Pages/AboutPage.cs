/*
 * Builds the about page in code: a stack of two labels giving the diary app's name and the
 * assembly version from App.Version.
 */
using Xamarin.Forms;

namespace ElveNia.Pages
{
    /// <summary>
    /// 关于映天日记
    /// </summary>
    public class AboutPage : ContentPage
    {
        public AboutPage()
        {
            Title = "关于映天日记";
            Content = new StackLayout
            {
                Children =
                {
                    new Label { Text = "映天日记" },
                    new Label { Text = "版本 " + App.Version },
                }
            };
        }
    }
}
