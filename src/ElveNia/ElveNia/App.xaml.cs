/*
 * Builds the application from its XAML, exposes the assembly version as text for other pages, and
 * opens on FirstPage.
 */
using ElveNia.Pages;
using Xamarin.Forms;

namespace ElveNia
{
    public partial class App : Application
    {
        /// <summary>
        /// 版本号
        /// </summary>
        public static string Version { get; } = typeof(App).Assembly.GetName().Version.ToString();

        public App()
        {
            InitializeComponent();

            MainPage = new FirstPage();
        }
    }
}
