// Stand-in of Rg.Plugins.Popup: one popup stack over the pages; a pushed popup appears, a removed one disappears.
using System.Collections.Generic;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Pages
{
    public class PopupPage : ContentPage
    {
        public object Animation { get; set; }
    }
}

namespace Rg.Plugins.Popup.Animations
{
    public class ScaleAnimation : BindableObject
    {
    }
}

namespace Rg.Plugins.Popup.Services
{
    public class PopupNavigation
    {
        public static PopupNavigation Instance { get; } = new PopupNavigation();

        public List<PopupPage> PopupStack { get; } = new List<PopupPage>();
    }
}

namespace Rg.Plugins.Popup.Extensions
{
    public static class NavigationExtension
    {
        /// <summary>
        /// The animate argument is ignored and the task is already complete, whereas
        /// Rg.Plugins.Popup can play the page's animation before finishing.
        /// </summary>
        public static Task PushPopupAsync(this INavigation sender, PopupPage page, bool animate = true)
        {
            PopupNavigation.Instance.PopupStack.Add(page);
            page.SendAppearing();
            return Task.CompletedTask;
        }

        public static Task RemovePopupPageAsync(this INavigation sender, PopupPage page, bool animate = true)
        {
            if (PopupNavigation.Instance.PopupStack.Remove(page))
            {
                page.SendDisappearing();
            }
            return Task.CompletedTask;
        }
    }
}
