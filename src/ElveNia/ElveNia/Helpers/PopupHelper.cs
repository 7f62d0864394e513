/*
 * Page extension methods for the app's popups: short notify popups, an error alert, and one shared
 * loading popup. Before the error alert is shown, the exception and device details are posted to a
 * web API. The loading popup is held in static state, so any page can call ShowLoading(false) to
 * close what another page opened with ShowLoading(true).
 */
using ElveNia.Controls;
using MineNor.Helpers;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Pages;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Xamarin.Forms;
using Plugin.DeviceInfo;
using Newtonsoft.Json;
using ElveNia.Model;

namespace ElveNia.Helpers
{
    public static class PopupHelper
    {
        public async static Task ShowNotifyPopup(this Page page, string str)
        {
            await page.Navigation.PushPopupAsync(new NotifyPopup(str));
        }

        public async static Task ShowNotifyPopupFinish(this Page page)
        {
            await page.ShowNotifyPopup("完成");
        }

        public async static Task ShowError(this Page page, Exception ex, string detail)
        {
            // Reporting failures are swallowed so the alert still appears, and the outer catch
            // swallows alert failures too, so ShowError never throws.
            try
            {
                try
                {
                    await SendExceptionAsync(ex, detail);
                }
                catch { }

                await page.DisplayAlert("出现错误", "出现未知错误，请反馈或联系邮箱feedback@sample.example，以便我们改进", "关闭");
            }
            catch
            {

            }
        }

        private async static Task SendExceptionAsync(Exception ex, string detail)
        {
            // Bundles the exception text, the caller's detail, app and OS versions, device model
            // and local time, then posts them to WebApiHelper as JSON.
            ExceptionType exceptionType = new ExceptionType()
            {
                Detail = detail,
                Exception = ex.ToString(),
                Time = DateTime.Now,
                Version = App.Version,
                OperatingSystemVersion = CrossDeviceInfo.Current.Version,
                DeviceModel = CrossDeviceInfo.Current.Model,
                Which = "ElveNia"
            };

            await WebApiHelper.PostData("Control", "AddException", JsonConvert.SerializeObject(exceptionType), true);
        }







        public static bool IsLoading { get; set; }
        static PopupPage LoadingPage { get; set; }
        public async static Task ShowLoading(this Page page, bool isLoading)
        {
            await page.ShowLoading(isLoading, "正在加载");
        }

        public async static Task ShowLoading(this Page page, bool isLoading, string str)
        {
            if (isLoading)
            {
                LoadingPage = new Loading(str);
                await page.Navigation.PushPopupAsync(LoadingPage);
            }
            else
            {
                // The null check turns a false call with no popup open, such as a repeated false,
                // into a no-op apart from resetting IsLoading.
                if (LoadingPage != null)
                {
                    await page.Navigation.RemovePopupPageAsync(LoadingPage);
                    LoadingPage = null;
                }
            }
            PopupHelper.IsLoading = isLoading;
        }
    }
}
