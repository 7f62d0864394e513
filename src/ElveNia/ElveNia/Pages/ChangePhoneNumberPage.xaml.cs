/*
 * Lets the logged-in user move their account to a new phone number in two steps. SendCode_Clicked
 * checks the input against the logged-in user and asks the web API whether the number is already
 * registered. It then requests an SMS code, decrypts the returned payload into _PhoneNumberCode,
 * and runs a one-second countdown on the send button. AccentButton_Click compares the typed code
 * and number with those stored fields, posts the change, and updates the in-memory user, the saved
 * account and MinePage, so the send step has to succeed first.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Xamarin.Essentials;
using Xamarin.Forms;
using ElveNia.Helpers;
using MineNor.Helpers;

namespace ElveNia.Pages
{
    public partial class ChangePhoneNumberPage : ContentPage
    {
        /// <summary>
        /// Trimmed number that the latest code was requested for. It is set once local checks pass,
        /// before any server call, so the confirm step can spot a number edited afterwards.
        /// </summary>
        private string _PhoneNumber { get; set; }

        private string _PhoneNumberCode { get; set; } = "";

        /// <summary>
        /// Seconds left on the send button countdown. The timer resets it to 60 when it reaches
        /// zero.
        /// </summary>
        private int _PhoneNumberTimeSecond { get; set; } = 60;

        public ChangePhoneNumberPage()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            UserNameLabel.Text = UserInfoHelper.LogInUser.UserName ?? "";
        }

        private async void SendCode_Clicked(object sender, EventArgs e)
        {
            if (PopupHelper.IsLoading)
            {
                return;
            }

            // While the countdown runs, the button shows a number and the parse succeeds, so taps
            // are ignored. Only the idle text lets a send through.
            if (int.TryParse(sendButton.Text, out _))
            {
                return;
            }

            await PopupHelper.ShowLoading(this, true, "正在发送");

            try
            {
                if (UserInfoHelper.LogInUser.PhoneNumber == UserInfoHelper.TestUser.PhoneNumber)
                {
                    await PopupHelper.ShowNotifyPopup(this, "不能修改测试账号的手机号");

                    return;
                }

                if (PhoneNumberEntry.Text?.Trim() == UserInfoHelper.LogInUser.PhoneNumber)
                {
                    await PopupHelper.ShowNotifyPopup(this, "新手机号不能和原手机号相同");

                    return;
                }

                if (PasswordEntry.Text != UserInfoHelper.LogInUser.Password)
                {
                    await PopupHelper.ShowNotifyPopup(this, "密码错误");

                    return;
                }

                if (!UserInfoHelper.IsPhoneNumber(PhoneNumberEntry.Text))
                {
                    await PopupHelper.ShowNotifyPopup(this, "手机号格式不正确");

                    return;
                }

                _PhoneNumber = PhoneNumberEntry.Text.Trim();
                // The server returns how many accounts use this number. 1 offers a switch to
                // login, 0 continues, and any other value goes to the catch block.
                var userPCount = Convert.ToInt32(await WebApiHelper.PostData("user", "ExistUserP", $@"""{_PhoneNumber}""", true));

                if (userPCount == 1)
                {
                    var agree = await DisplayAlert("修改失败", "该手机号已注册，是否登录该账号？", "登录", "取消");

                    if (agree)
                    {
                        // LogInPage gets the new number and an empty string through its
                        // BindingContext list.
                        await Navigation.PushModalAsync(new LogInPage()
                        {
                            BindingContext = new List<string>() { _PhoneNumber, "" }
                        });
                    }

                    return;
                }
                else if (userPCount != 0)
                {
                    throw new Exception();
                }

                var captchaBase64 = await WebApiHelper.PostData("Control", "SendCaptchaSms", $@"""{_PhoneNumber}""", true);
                // The response is a quoted JSON string, so the first and last characters are
                // dropped before Base64 decoding. For example, a 26-character response keeps
                // characters 1 to 24.
                var captchaCode = Convert.FromBase64String(captchaBase64.Substring(1, captchaBase64.Length - 2));

                // A payload other than 16 bytes is treated as a send failure.
                if (captchaCode == null || captchaCode.Length != 16)
                {
                    throw new Exception();
                }

                await PopupHelper.ShowNotifyPopup(this, "短信发送成功");

                var timer = new System.Timers.Timer
                {
                    Enabled = true,
                    Interval = 1000
                };

                // Elapsed fires off the UI thread, which is why button updates go through
                // MainThread. The first tick shows 59. After 60 ticks the counter is 0, and the
                // next tick stops the timer, restores the label and resets the counter to 60.
                timer.Elapsed += new System.Timers.ElapsedEventHandler((ee, a) => 
                {
                    if (_PhoneNumberTimeSecond <= 0)
                    {
                        timer.Stop();

                        MainThread.BeginInvokeOnMainThread(() =>
                        {
                            sendButton.Text = "发送";
                        });

                        _PhoneNumberTimeSecond = 60;

                        return;
                    }

                    _PhoneNumberTimeSecond--;

                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        sendButton.Text = _PhoneNumberTimeSecond.ToString();
                    });
                });

                timer.Start();

                // The decrypted bytes are read as UTF-8, and only the first six characters are
                // kept as the expected code.
                _PhoneNumberCode = Encoding.UTF8.GetString(EnAndDeHelper.Byte2Byte(captchaCode, AesOperationWay.Decrypt)).Substring(0, 6);
            }
            catch
            {
                await DisplayAlert("发送失败", "发送验证码失败。", "关闭");

                // Restores the idle label so the parse check above allows a retry.
                sendButton.Text = "发送";
            }
            finally
            {
                // Runs on every exit, including the early returns from validation, so the loading
                // popup always closes.
                await PopupHelper.ShowLoading(this, false);
            }
        }

        private async void AccentButton_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(PhoneNumberEntry.Text?.Trim()))
            {
                await PopupHelper.ShowNotifyPopup(this, "请输入手机号");

                return;
            }

            // A code sent for an earlier number must not confirm a different one, so an edited
            // entry forces a resend.
            if (!string.IsNullOrEmpty(_PhoneNumber) && PhoneNumberEntry.Text.Trim() != _PhoneNumber)
            {
                await DisplayAlert("错误", $"手机号已从{_PhoneNumber}改为{PhoneNumberEntry.Text.Trim()}，请重新发送验证码。", "关闭");

                return;
            }

            if (string.IsNullOrEmpty(codeEntry.Text) || codeEntry.Text != _PhoneNumberCode)
            {
                await PopupHelper.ShowNotifyPopup(this, "验证码不正确，请检查后重试。");

                return;
            }

            await PopupHelper.ShowLoading(this, true, "正在修改");

            try
            {
                await WebApiHelper.PostData("user", "ChangePhoneNumber", 
                    $@"{{""userID"":""{UserInfoHelper.LogInUser.ID}"", ""phoneNumber"":""{_PhoneNumber}""}}", true);

                UserInfoHelper.LogInUser.PhoneNumber = _PhoneNumber;

                // The saved account is replaced only when it holds a phone number. An account
                // saved in another form is left as it is.
                if (UserInfoHelper.IsPhoneNumber(SettingHelper.Account))
                {
                    SettingHelper.Account = _PhoneNumber;
                }

                MinePage.Current.ChangePhoneNumber(_PhoneNumber);

                // The page closes before the completion popup shows.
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
