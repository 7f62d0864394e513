/*
 * Start page that tries to log in automatically with the saved account and password each time it
 * appears, and otherwise offers buttons that open the login or sign-up modals. The account's
 * format picks both the endpoint and the JSON key. A returned user that is null, inactive or has
 * ID 0 counts as a failed login. On success the user is stored in UserInfoHelper, the head image
 * is saved, and MainPage replaces the application's root page.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ElveNia.Helpers;
using MineNor.Helpers;
using Newtonsoft.Json;
using ElveNia.Model;

namespace ElveNia.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FirstPage : ContentPage
    {
        public FirstPage()
        {
            InitializeComponent();

            // Using Appearing means the attempt repeats whenever the page shows again, for example
            // after a pushed modal is closed.
            this.Appearing += FirstPage_Appearing;
        }

        async void FirstPage_Appearing(object sender, EventArgs e)
        {
            string account = SettingHelper.Account;
            // Without saved credentials the method exits before any loading popup is shown.
            if (string.IsNullOrEmpty(account)) return;
            string password = SettingHelper.Password;
            if (string.IsNullOrEmpty(password)) return;

            await PopupHelper.ShowLoading(this, true, "正在登录");
            try
            {
                try
                {
                    bool isEmail = UserInfoHelper.IsEmail(account), isPhoneNumber = UserInfoHelper.IsPhoneNumber(account);
                    if (!isEmail && !isPhoneNumber)
                    {
                        await DisplayAlert("登录失败", "手机号或邮箱格式不正确", "关闭");
                        return;
                    }

                    // For example, an email account posts to "LogInE" with {"email":…,
                    // "password":…}, and a phone number posts to "LogInP" with a "phoneNumber"
                    // key.
                    User user = JsonConvert.DeserializeObject<User>(await WebApiHelper.PostData("user", isEmail ? "LogInE" : "LogInP", "{\"" + (isEmail ? "email" : "phoneNumber") + "\":" + JsonConvert.ToString(account) + ", \"password\":" + JsonConvert.ToString(password) + "}", true));
                    if (user == null || !user.IsActive || user.ID == 0)
                    {
                        await DisplayAlert("登录失败", "用户名或密码错误", "关闭");
                        return;
                    }

                    UserInfoHelper.LogInUser = user;
                    SettingHelper.SetHeadImage(user.HeadImage);
                }
                catch
                {
                    // Any exception in the block, including a failure to deserialize the response,
                    // is reported as a connection error.
                    await DisplayAlert("登录失败", "服务器连接错误", "关闭");
                    return;
                }
            }
            finally
            {
                await PopupHelper.ShowLoading(this, false);
            }

            // This line is reached only on success, because every failure path returns first, and
            // the finally block has already hidden the popup.
            Application.Current.MainPage = new MainPage();
        }

        void LogInButton_Click(object sender, EventArgs e)
        {
            Navigation.PushModalAsync(new LogInPage());
        }

        void SignUpButton_Click(object sender, EventArgs e)
        {
            Navigation.PushModalAsync(new SignUpPage());
        }
    }
}
