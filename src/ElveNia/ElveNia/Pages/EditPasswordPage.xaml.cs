/*
 * Lets the signed-in user change their password. Checks run in order: test account, old password
 * against the locally held one, minimum length, and matching confirmation. Only then is the change
 * posted to the server. On success, both in-memory and saved credentials are updated and the modal
 * page is closed.
 */
using System;
using Newtonsoft.Json;
using MineNor.Helpers;
using ElveNia.Helpers;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ElveNia.Pages {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EditPasswordPage : ContentPage {
        public EditPasswordPage() {
            InitializeComponent();
        }

        protected override void OnAppearing() {
            base.OnAppearing();
            this.UserNameLabel.Text = UserInfoHelper.LogInUser.UserName ?? "";
        }

        /// <summary>
        /// The loading popup shown first is hidden in the finally block, so it also closes after
        /// every early return below.
        /// </summary>
        private async void AccentButton_Click(object sender, EventArgs e) {
            await PopupHelper.ShowLoading(this, true, "正在修改");
            try {
                if (UserInfoHelper.TestUser.Email == UserInfoHelper.LogInUser.Email) {
                    await PopupHelper.ShowNotifyPopup(this, "不能修改测试账号的密码。");
                    return;
                }
                if (this.oldPassword.Text != UserInfoHelper.LogInUser.Password) {
                    await DisplayAlert("修改失败", "原密码错误，请检查后重试。", "关闭");
                    return;
                }
                // A null entry counts as empty, so the length check cannot throw; "abc" (length 3)
                // is rejected.
                if ((this.newPassword.Text ?? "").Length < 6) {
                    await PopupHelper.ShowNotifyPopup(this, "密码最小长度为6");
                    return;
                }
                if (this.newPassword.Text != this.passwordAgain.Text) {
                    await PopupHelper.ShowNotifyPopup(this, "两次密码输入不同。");
                    return;
                }
                // If the new password equals the current one, the server call is skipped, but the
                // page still closes and reports success.
                if (newPassword.Text != UserInfoHelper.LogInUser.Password) {
                    try {
                        // Any exception from the post, or a false result, falls to the same
                        // connection-error alert.
                        if (!Convert.ToBoolean(await WebApiHelper.PostData("user", "ChangePasswordE",
                            JsonConvert.SerializeObject(new {
                                email = UserInfoHelper.LogInUser.Email,
                                newPassword = newPassword.Text
                            }), true)))
                            throw new Exception();
                    }
                    catch {
                        await DisplayAlert("修改失败", "服务器连接错误", "关闭");
                        return;
                    }
                    // Local copies change only after the server accepted the change.
                    UserInfoHelper.LogInUser.Password = newPassword.Text;
                    SettingHelper.Password = newPassword.Text;
                }
                await Navigation.PopModalAsync();
                await PopupHelper.ShowNotifyPopupFinish(this);
            }
            catch (Exception ee) {
                await PopupHelper.ShowError(this, ee, "编辑密码错误");
            }
            finally {
                await PopupHelper.ShowLoading(this, false);
            }
        }
    }
}
