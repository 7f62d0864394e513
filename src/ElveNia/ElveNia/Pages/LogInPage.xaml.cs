/*
 * Runs the login screen: when the page appears it shows a stored head image if the file exists and
 * fills the account (and password) from a List<string> passed as BindingContext, or else from the
 * saved account. The login handler checks the input, posts the credentials as JSON to the "user"
 * web API, and deserializes a User. When that user is valid it is stored in UserInfoHelper, the
 * credentials and head image go into SettingHelper, and the app's main page is replaced.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ElveNia.Helpers;
using ElveNia.Model;
using MineNor.Helpers;

namespace ElveNia.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LogInPage : ContentPage
    {
        public LogInPage()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            //自动加载头像
            if (File.Exists(SettingHelper.HeadImagePath))
            {
                headImage.Source = ImageSource.FromFile(SettingHelper.HeadImagePath);
            }

            //自动加载用户名密码或首页传递的参数
            if (BindingContext is List<string> data)
            {
                // The list is read by position, index 0 as account and index 1 as password, so it
                // needs at least two entries; a null password becomes an empty string.
                Account.Text = data[0];
                Password.Text = data[1] ?? "";
            }
            else
            {
                var account = SettingHelper.Account;
                if (!string.IsNullOrEmpty(account))
                {
                    Account.Text = account;
                }
            }
        }

        /// <summary>
        /// 登录
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void LogInButton_Click(object sender, EventArgs e)
        {
            // A second tap while PopupHelper reports loading returns at once, so only one login
            // request runs at a time.
            if (PopupHelper.IsLoading)
            {
                return;
            }

            await PopupHelper.ShowLoading(this, true, "正在登录");

            try
            {
                // Trimming first means an account of only spaces counts as empty.
                if (string.IsNullOrEmpty(Account.Text?.Trim()))
                {
                    await PopupHelper.ShowNotifyPopup(this, "请输入账号。");
                    return;
                }

                if (string.IsNullOrEmpty(Password.Text))
                {
                    await PopupHelper.ShowNotifyPopup(this, "请输入密码。");
                    return;
                }

                //判断账号类型
                var isEmail = UserInfoHelper.IsEmail(Account.Text);
                var isPhone = UserInfoHelper.IsPhoneNumber(Account.Text);
                if (!isEmail && !isPhone)  
                {
                    await PopupHelper.ShowNotifyPopup(this, "手机号或邮箱格式不正确");
                    return;
                }

                string jsonData = await WebApiHelper.PostData("user", isEmail ? "LogInE" : "LogInP", 
                    "{\""+(isEmail ? "email" : "phoneNumber")+ "\":" + JsonConvert.ToString(Account.Text.Trim()) + ", \"password\":" + JsonConvert.ToString(Password.Text) + "}", true);

                var user = JsonConvert.DeserializeObject<User>(jsonData);
                // A null result, an inactive user or an ID of 0 is all reported as wrong
                // credentials.
                if (user == null || !user.IsActive || user.ID == 0)
                {
                    await DisplayAlert("登录失败", "用户名或密码错误，请检查后重试。", "关闭");
                    return;
                }

                UserInfoHelper.LogInUser = user;
                SettingHelper.Account = Account.Text.Trim();
                SettingHelper.Password = Password.Text;
                SettingHelper.SetHeadImage(user.HeadImage);
            }
            catch
            {
                // Any exception from the request or from deserializing ends up here.
                await DisplayAlert("登录失败", "服务器连接错误", "关闭");
                return;
            }
            finally
            {
                // This also runs on the early validation returns, so the loading popup is closed
                // on every path.
                await PopupHelper.ShowLoading(this, false);
            }

            //切换页面
            Application.Current.MainPage = new MainPage();
        }

        /// <summary>
        /// 使用测试用户
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void TestUserButton_Click(object sender, EventArgs e)
        {
            // Only fills the fields and shows the password; the user still taps login.
            Account.Text = UserInfoHelper.TestUser.Email;
            Password.Text = UserInfoHelper.TestUser.Password;
            await PopupHelper.ShowNotifyPopup(this, "密码：" + UserInfoHelper.TestUser.Password);
        }
    }
}
