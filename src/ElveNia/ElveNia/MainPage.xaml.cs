/*
 * A tabbed page whose constructor only loads its XAML-declared content.
 */
using ElveNia.Pages;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.PlatformConfiguration;
namespace ElveNia
{
    /// <summary>
    /// MainPage
    /// </summary>
    public partial class MainPage : TabbedPage
    {
        /// <summary>
        /// 初始化
        /// </summary>
        public MainPage()
        {
            // Builds the page's XAML-declared children; without this call the page stays empty.
            InitializeComponent();
        }
	}
}
