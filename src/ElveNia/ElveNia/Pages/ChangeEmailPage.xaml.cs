/*
 * Lets the logged-in user change their email in two steps. SendCode_Clicked checks the password
 * and new address, asks the server whether the address is taken, fetches a 16-byte encrypted code,
 * keeps its first six decrypted characters in _EmailCode and starts a 60-second countdown on the
 * send button. AccentButton_Click then compares the typed code with _EmailCode and posts the
 * change. The address captured at send time (_Email) must still match the entry when confirming.
 * The local user, the saved account and MinePage are then updated.
 */
using System;
using System.Timers;

using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using MineNor.Helpers;
using ElveNia.Helpers;

using System.Text;
using System.Net.Http;

namespace ElveNia.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChangeEmailPage : ContentPage
    {
        /// <summary>
        /// Address captured when a code was last sent; the confirm step only accepts this address.
        /// </summary>
        string _Email { get; set; }

        string _EmailCode { get; set; } = "";
        /// <summary>
        /// Countdown for the resend lock; the timer resets it to 60 when the countdown ends.
        /// </summary>
        int _EmailTimeSecond { get; set; } = 60;

        public ChangeEmailPage()
        {
            InitializeComponent();
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();
            UserNameLabel.Text = UserInfoHelper.LogInUser.UserName ?? "";
        }
        async void SendCode_Clicked(object sender, EventArgs e)
        {
            if (PopupHelper.IsLoading)
            {
                return;
            }
            // While the countdown runs, the button shows a number, so a parsable label means a
            // send is still locked.
            if (int.TryParse(sendButton.Text, out _))
            {
                return;
            }
            await PopupHelper.ShowLoading(this, true, "正在发送");
            try
            {
                // The finally block still hides the loading popup on these early returns.
                if (UserInfoHelper.LogInUser.Email == UserInfoHelper.TestUser.Email)
                {
                    await PopupHelper.ShowNotifyPopup(this, "不能修改测试账号的邮箱");
                    return;
                }
                if (EmailEntry.Text?.Trim() == UserInfoHelper.LogInUser.Email)
                {
                    await PopupHelper.ShowNotifyPopup(this, "新邮箱不能和原邮箱相同");
                    return;
                }
                if (PasswordEntry.Text != UserInfoHelper.LogInUser.Password)
                {
                    await PopupHelper.ShowNotifyPopup(this, "密码错误");
                    return;
                }
                if (!UserInfoHelper.IsEmail(EmailEntry.Text))
                {
                    await PopupHelper.ShowNotifyPopup(this, "邮件地址格式不正确");
                    return;
                }
                _Email = EmailEntry.Text.Trim();
                // The server answers 1 when the address is already registered and 0 when it is
                // free; any other value falls through to the throw and then to the catch.
                var existResult = Convert.ToInt32(await WebApiHelper.PostData("user", "ExistUserE", @"""" + _Email + @"""", true));
                if (existResult == 1)
                {
                    if (await DisplayAlert("修改失败", "该邮箱已注册，是否登录该账号？", "登录", "取消"))
                    {
                        // The taken address goes in as the first list item and an empty string as
                        // the second.
                        await Navigation.PushModalAsync(new LogInPage()
                        {
                            BindingContext = new System.Collections.Generic.List<string> { _Email, "" }
                        });
                    }
                    return;
                }
                else if (existResult == 0)
                {
                    var captchaBase64 = await WebApiHelper.PostData("Control", "SendCaptchaEmail", @"""" + _Email + @"""", true);
                    // Strips the first and last characters of the response before Base64 decoding,
                    // and rejects any result that is not exactly 16 bytes.
                    var captchaCode = Convert.FromBase64String(captchaBase64.Substring(1, captchaBase64.Length - 2));
                    if (captchaCode == null || captchaCode.Length != 16)
                        throw new Exception();
                    await PopupHelper.ShowNotifyPopup(this, "如果没收到邮件，请检查垃圾箱。");
                    var timer = new Timer()
                    {
                        Enabled = true,
                        Interval = 1000,
                    };
                    // Elapsed fires off the UI thread, so label changes are marshalled to the main
                    // thread. Starting from 60, ticks 1 to 60 show 59 down to 0, and tick 61 stops
                    // the timer and restores the label.
                    timer.Elapsed += (ee, a) =>
                    {
                        if (_EmailTimeSecond <= 0)
                        {
                            timer.Stop();
                            MainThread.BeginInvokeOnMainThread(() =>
                            {
                                sendButton.Text = "发送";
                            });
                            _EmailTimeSecond = 60;
                            return;
                        }
                        _EmailTimeSecond--;
                        MainThread.BeginInvokeOnMainThread(() =>
                        {
                            sendButton.Text = _EmailTimeSecond.ToString();
                        });
                    };
                    timer.Start();
                    // Only the first six characters of the decrypted text form the expected code.
                    _EmailCode = Encoding.UTF8.GetString(EnAndDeHelper.Byte2Byte(captchaCode, Helpers.AesOperationWay.Decrypt)).Substring(0, 6);
                    return;
                }
                throw new Exception();
            }
            catch
            {
                await DisplayAlert("发送失败", "发送验证码失败。", "关闭");
                sendButton.Text = "发送";
                return;
            }
            finally
            {
                await PopupHelper.ShowLoading(this, false);
            }
        }

        async void AccentButton_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(EmailEntry.Text?.Trim()))
            {
                await PopupHelper.ShowNotifyPopup(this, "请输入邮箱");
                return;
            }
            // Rejects confirming with an address that differs from the one the code was sent to.
            if (!string.IsNullOrEmpty(_Email) && EmailEntry.Text.Trim() != _Email)
            {
                await DisplayAlert("错误", $"邮箱已从{_Email}改为{EmailEntry.Text.Trim()}，请重新发送验证码。", "关闭");
                return;
            }
            // An empty entry is rejected outright, so no code can pass before a send has set
            // _EmailCode.
            if (string.IsNullOrEmpty(codeEntry.Text) || codeEntry.Text != _EmailCode)
            {
                await PopupHelper.ShowNotifyPopup(this, "验证码不正确，请检查后重试。");
                return;
            }
            await PopupHelper.ShowLoading(this, true, "正在修改");
            try
            {
                // The JSON body is built by string concatenation from the user ID and the captured
                // address.
                await WebApiHelper.PostData("user", "ChangeEmail", @"{""userID"":""" + UserInfoHelper.LogInUser.ID + @""", ""email"":""" + _Email + @"""}", true);
                UserInfoHelper.LogInUser.Email = _Email;
                // The saved login account is replaced only when it already holds an email address.
                if (UserInfoHelper.IsEmail(SettingHelper.Account))
                {
                    SettingHelper.Account = _Email;
                }
                MinePage.Current.ChangeEmail(_Email);

                await Navigation.PopModalAsync();
                await PopupHelper.ShowNotifyPopupFinish(this);
            }
            catch
            {
                await DisplayAlert("修改失败", "服务器连接错误。", "关闭");
            }
            finally
            {
                await PopupHelper.ShowLoading(this, false);
            }
        }
    }
}
