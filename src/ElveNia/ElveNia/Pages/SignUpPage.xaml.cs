/*
 * Runs a two-step sign-up screen. SendCode_Clicked checks whether the account text is an email or
 * a phone number and asks the server whether it is already registered. If it is new, it requests a
 * captcha, decrypts the returned payload into the expected code and starts a one-second countdown
 * on the send button. AccentButton_Click relies on the _EP and _Code values stored by that earlier
 * step. It validates the form, optionally checks a recommend code, creates the user and, with a
 * recommend code, logs in to add 10 VIP days. Both paths end by opening LogInPage.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Timers;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ElveNia.Helpers;
using ElveNia.Model;
using MineNor.Helpers;

namespace ElveNia.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SignUpPage : ContentPage
    {
        /// <summary>
        /// Trimmed account captured when a code was sent; submitting with different account text is
        /// refused.
        /// </summary>
        string _EP { get; set; }
        bool _IsEmail { get; set; }
        /// <summary>
        /// Starts empty, and an empty codeEntry is rejected before comparing, so submitting without
        /// a sent code always fails this check.
        /// </summary>
        string _Code { get; set; } = "";
        /// <summary>
        /// Countdown value shown on sendButton; it is reset to 60 once it reaches zero.
        /// </summary>
        int _TimeSecond { get; set; } = 60;

        public SignUpPage()
        {
            InitializeComponent();
        }

        async void AccentButton_Click(object sender, EventArgs e)
        {
            // Ignores taps while a loading popup is shown, so one registration cannot start twice.
            if (PopupHelper.IsLoading == true)
                return;

            if (string.IsNullOrEmpty(AccountEntry.Text?.Trim()))
            {
                await PopupHelper.ShowNotifyPopup(this, "请输入邮箱或手机号");
                return;
            }
            if (string.IsNullOrEmpty(PasswordEntry.Text))
            {
                await PopupHelper.ShowNotifyPopup(this, "请输入密码");
                return;
            }

            if (PasswordEntry.Text != PasswordAgain.Text)
            {
                await PopupHelper.ShowNotifyPopup(this, "两次输入密码不一样，请检查后重试");
                return;
            }

            if (PasswordEntry.Text.Length < 6)
            {
                await PopupHelper.ShowNotifyPopup(this, "密码最小长度为6");
                return;
            } 

            // If the account was edited after the code was sent, the stored code belongs to the
            // old account, so a new code is demanded.
            if (AccountEntry.Text?.Trim() != _EP)
            {
                await DisplayAlert("错误", "账号已从" + _EP + "改为" + AccountEntry.Text.Trim() + "，请重新发送验证码。", "关闭");
                return;
            }

            if (string.IsNullOrEmpty(codeEntry.Text) || codeEntry.Text != _Code)
            {
                await PopupHelper.ShowNotifyPopup(this, "验证码不正确，请检查后重试");
                return;
            }

            await PopupHelper.ShowLoading(this, true, "正在注册");

            try
            {
                // The recommend code is optional. The server answers 0 for an unknown code, and -1
                // is turned into the generic failure alert.
                if (!string.IsNullOrEmpty(RecommendEntry.Text?.Trim()))
                {
                    var returnValue = Convert.ToInt32(await WebApiHelper.PostData("Diary", "AddRecommendSucceedNum", "\"" + RecommendEntry.Text?.Trim() + "\"", true));
                    if (returnValue == 0)
                    {
                        await PopupHelper.ShowNotifyPopup(this, "不存在该推荐码，请检查后重试。");
                        // Returning here still runs the finally block, so the loading popup is
                        // hidden.
                        return;
                    }
                    else if (returnValue == -1)
                        throw new Exception();
                }

                // Only one of Email and PhoneNumber carries the account, chosen by _IsEmail from
                // the send step.
                User user = new User()
                {
                    Email = (_IsEmail ? AccountEntry.Text?.Trim() : ""),
                    HeadImage = null,
                    IsActive = true,
                    Password = PasswordEntry.Text,
                    PhoneNumber = (_IsEmail ? null : AccountEntry.Text?.Trim()),
                    SignUpTime = DateTime.Now,
                    UserName = null,
                    VipDueTime = DateTime.Now,
                };

                var returnData = Convert.ToBoolean(await WebApiHelper.PostData("user", "AddUser",
                JsonConvert.SerializeObject(user), true));
                // A false reply from AddUser is routed to the catch as a failure.
                if (returnData == false) throw new Exception();
                if (!string.IsNullOrEmpty(RecommendEntry.Text?.Trim()))
                {
                    // Logs in with the new credentials only to get the server-assigned ID.
                    // JsonConvert.ToString quotes and escapes the values inside the hand-built
                    // JSON.
                    user = JsonConvert.DeserializeObject<User>(await WebApiHelper.PostData("user", _IsEmail ? "LogInE" : "LogInP", "{\"" + (_IsEmail ? "email" : "phoneNumber") + "\":" + JsonConvert.ToString(_EP) + ", \"password\":" + JsonConvert.ToString(PasswordEntry.Text) + "}", true));
                    var result = await WebApiHelper.PostData("user", "appendVip",
                        "{\"userID\":" + user.ID + ", " + "\"days\":" + 10 + "}", true);
                    // The reply is a quoted date string; Substring drops the first and last
                    // characters before parsing, and DateTime.MinValue is treated as failure.
                    DateTime dateTime = DateTime.Parse(result.Substring(1, result.Length - 2));
                    if (dateTime == DateTime.MinValue)
                    {
                        throw new Exception();
                    }
                    else
                    {
                        await PopupHelper.ShowNotifyPopup(this, "推荐码正确，加送10天会员");
                    }
                }
                else
                {
                    await PopupHelper.ShowNotifyPopup(this, "注册成功，请登录");
                }

                // Hands the account and password to LogInPage as a two-item list through
                // BindingContext.
                await Navigation.PushModalAsync(new LogInPage
                {
                    BindingContext = new List<string> { _EP, PasswordEntry.Text }
                });
            }
            catch
            {
                // Any exception, including parse failures, ends up in this same message.
                await DisplayAlert("注册失败", "服务器连接错误。", "关闭");
            }
            finally
            {
                await PopupHelper.ShowLoading(this, false);
            }
        }

        async void SendCode_Clicked(object sender, EventArgs e)
        {
            if (PopupHelper.IsLoading == true) return;
            // While the countdown runs the button text is a number, so a successful parse means a
            // code was sent recently.
            if (int.TryParse(sendButton.Text, out _)) return;

            await PopupHelper.ShowLoading(this, true, "正在发送");
            try
            {
                // A null AccountEntry.Text throws here, and the catch below reports it as a send
                // failure.
                bool isEmail = UserInfoHelper.IsEmail(AccountEntry.Text.Trim());
                bool isSms = UserInfoHelper.IsPhoneNumber(AccountEntry.Text.Trim());

                if (!isEmail && !isSms)
                {
                    await PopupHelper.ShowNotifyPopup(this, "邮件地址或手机格式不正确");
                    return;
                }
                else
                {
                    if (isEmail) _IsEmail = true;
                    else _IsEmail = false;

                    _EP = AccountEntry.Text.Trim();
                }

                // 1 means registered and 0 means free; any other value reaches the throw in the
                // final else.
                int existResult = Convert.ToInt32(await WebApiHelper.PostData("user", isEmail ? "ExistUserE" : "ExistUserP", "\"" + _EP + "\"", true));
                if (existResult == 1)
                {
                    bool answer = await DisplayAlert("注册失败", "该" + (isEmail ? "邮箱" : "手机号") + "已注册，是否登录该账号？", "登录", "取消");
                    if (answer)
                        await Navigation.PushModalAsync(new LogInPage
                        {
                            BindingContext = new List<string> { _EP, "" }
                        });
                }
                else if (existResult == 0)
                {
                    var result = await WebApiHelper.PostData("Control", isEmail ? "SendCaptchaEmail" : "SendCaptchaSms", "\"" + _EP + "\"", true);

                    // Strips the surrounding quote characters of the string reply before Base64
                    // decoding; the result must be exactly 16 bytes.
                    byte[] bytes = Convert.FromBase64String(result.Substring(1, result.Length - 2));
                    if (bytes == null || bytes.Length != 16)
                    {
                        throw new Exception();
                    }
                    else
                    {
                        if (isEmail)
                        {
                            await PopupHelper.ShowNotifyPopup(this, "如果没收到邮件，请检查垃圾箱。");
                        }
                        else
                        {
                            await PopupHelper.ShowNotifyPopup(this, "发送成功。");
                        }
                        // Elapsed fires on a worker thread, so button updates are posted to the
                        // main thread. Starting from 60, the ticks show 59 down to 0, and the 61st
                        // tick stops the timer and restores the send text.
                        System.Timers.Timer timer = new System.Timers.Timer
                        {
                            Enabled = true,
                            Interval = 1000
                        };
                        timer.Elapsed += new ElapsedEventHandler((ee, a) =>
                        {
                            if (_TimeSecond <= 0)
                            {
                                timer.Stop();
                                MainThread.BeginInvokeOnMainThread(() => sendButton.Text = "发送");
                                _TimeSecond = 60;
                            }
                            else
                            {
                                _TimeSecond--;
                                MainThread.BeginInvokeOnMainThread(() => sendButton.Text = _TimeSecond.ToString());
                            }
                        });
                        timer.Start();

                        // Keeps the first six characters of the decrypted text as the expected
                        // code; shorter text throws and is reported as a send failure.
                        _Code = System.Text.Encoding.UTF8.GetString(EnAndDeHelper.Byte2Byte(bytes, AesOperationWay.Decrypt)).Substring(0, 6);
                    }
                }
                else
                {
                    throw new Exception();
                }
            }
            catch
            {
                await DisplayAlert("发送失败", "发送验证码失败。", "关闭");
                // Restores the button text so the numeric check at the top does not block the next
                // attempt.
                sendButton.Text = "发送";
            }
            finally
            {
                await PopupHelper.ShowLoading(this, false);
            }
        }
    }
} 
