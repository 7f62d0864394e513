/*
 * Lets the logged-in user change their name. When the page appears, the entry is filled with the
 * current name. Accepting trims the input and rejects it if empty. A server request is posted only
 * when the trimmed name differs, and on success the shared logged-in user and MinePage are updated
 * before the modal closes. A loading popup covers the whole handler and is hidden in the finally
 * block.
 */
using System;
using Newtonsoft.Json;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ElveNia.Helpers;
using MineNor.Helpers;
using ElveNia.Model;

namespace ElveNia.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EditUserNamePage : ContentPage
    {
        public EditUserNamePage()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // The empty-string fallback keeps the entry from receiving null when no name is
            // stored.
            EditEntry.Text = UserInfoHelper.LogInUser.UserName ?? "";
        }

        async void AcceptButton_Click(object sender, EventArgs e)
        {
            await PopupHelper.ShowLoading(this, true, "正在修改");
            try
            {
                if (string.IsNullOrEmpty(EditEntry.Text?.Trim()))
                {
                    await PopupHelper.ShowNotifyPopup(this, "昵称不能为空");
                    return;
                }
                // An unchanged name skips the server call but still closes the page normally.
                if (EditEntry.Text.Trim() != UserInfoHelper.LogInUser.UserName)
                {
                    try
                    {
                        // JsonConvert.ToString quotes and escapes the name, so quotes or
                        // backslashes in it cannot break the request body.
                        await WebApiHelper.PostData("user", "ChangeUserName", "{\"userID\":\"" + UserInfoHelper.LogInUser.ID + "\", \"userName\":" + JsonConvert.ToString(EditEntry.Text.Trim()) + "}", true);
                    }
                    catch
                    {
                        await DisplayAlert("修改失败", "服务器连接错误", "关闭");
                        // Returning here leaves the stored name untouched and keeps the page open,
                        // while the finally block still hides the loading popup.
                        return;
                    }

                    // The local copy changes only after the post has succeeded.
                    UserInfoHelper.LogInUser.UserName = EditEntry.Text.Trim();
                    MinePage.Current.EditUserName(EditEntry.Text.Trim());
                }

                await Navigation.PopModalAsync();
                await PopupHelper.ShowNotifyPopupFinish(this);
            }
            catch (Exception ee)
            {
                await PopupHelper.ShowError(this, ee, "编辑用户名错误");
            }
            finally
            {
                await PopupHelper.ShowLoading(this, false);
            }
        }
    }
}
