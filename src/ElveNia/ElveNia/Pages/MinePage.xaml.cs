/*
 * Shows the signed-in user's avatar, name, email and phone number, and lets the user change the
 * avatar, log out or open modal editing pages. The labels are filled from UserInfoHelper only on
 * the first appearance. After that, they change only through the public EditUserName, ChangeEmail
 * and ChangePhoneNumber methods, reachable via the static Current handle. An avatar change runs
 * crop, file read, ImageHelper processing, Web API upload, then local storage and display, with UI
 * work posted through Device.BeginInvokeOnMainThread.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.IO;
using ElveNia.Helpers;
using MineNor.Helpers;
using Stormlion.ImageCropper;
using Plugin.Media;
using Plugin.Media.Abstractions;

namespace ElveNia.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MinePage : ContentPage
    {
        /// <summary>
        /// Assigned in every constructor, so it points at the most recently created instance, not
        /// necessarily the one on screen.
        /// </summary>
        public static MinePage Current { get; set; }

        /// <summary>
        /// Makes OnAppearing fill the page once; later appearances keep label values set through
        /// the public update methods instead of rereading UserInfoHelper.
        /// </summary>
        bool haveLoaded;

        public MinePage()
        {
            InitializeComponent();
            Current = this;
            CrossMedia.Current.Initialize();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            if (haveLoaded)
            {
                return;
            }
            haveLoaded = true;
            // When no cached avatar file exists, the image source is left untouched.
            if (File.Exists(SettingHelper.HeadImagePath))
            {
                headImage.Source = ImageSource.FromFile(SettingHelper.HeadImagePath);
            }
            // Null or empty fields are shown as placeholder text rather than a blank label.
            UserNameLabel.Text = string.IsNullOrEmpty(UserInfoHelper.LogInUser.UserName) ? "无昵称" : UserInfoHelper.LogInUser.UserName;
            EmailLabel.Text = string.IsNullOrEmpty(UserInfoHelper.LogInUser.Email) ? "未绑定邮箱" : UserInfoHelper.LogInUser.Email;
            PhoneNumberLabel.Text = string.IsNullOrEmpty(UserInfoHelper.LogInUser.PhoneNumber) ? "未绑定手机" : UserInfoHelper.LogInUser.PhoneNumber;
        }

        void ChangeHeadImage_Click(object sender, EventArgs e)
        {
            new ImageCropper
            {
                // A 1:1 ratio with an oval crop produces a square, circular-looking avatar.
                AspectRatioX = 1,
                AspectRatioY = 1,
                CropShape = ImageCropper.CropShapeType.Oval,
                PageTitle = "裁剪头像",
                PhotoLibraryTitle = "从相册获取",
                TakePhotoTitle = "拍照",
                SelectSourceTitle = "选择照片",
                Success = async imageFile =>
                {
                    // The loading popup is posted without awaiting, so reading and uploading go
                    // ahead immediately.
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await PopupHelper.ShowLoading(this, true, "正在更换");
                    });
                    try
                    {
                        using (var stream = File.OpenRead(imageFile))
                        {
                            // The buffer is sized from the stream length and filled with a single
                            // Read call.
                            byte[] bytes = new byte[stream.Length];
                            stream.Read(bytes, 0, bytes.Length);

                            byte[] result = await ImageHelper.GetHeadImage(bytes);

                            // A null or empty result is reported as an oversized image, and the
                            // method stops before any upload.
                            if (result == null || result.Length == 0)
                            {
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    DisplayAlert("更换失败", "图片过大。", "关闭");
                                });
                                return;
                            }
                            try
                            {
                                // Any exception from the post is reported as a server connection
                                // failure, and the method returns before local state changes. The
                                // body carries userID as a bare number and the processed bytes as
                                // a Base64 string.
                                await WebApiHelper.PostData("user", "ChangeHeadImage",
                                    "{\"userID\":" + UserInfoHelper.LogInUser.ID + ", \"bytes\":\"" + Convert.ToBase64String(result) + "\"}", true);
                            }
                            catch
                            {
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    DisplayAlert("更换失败", "服务器连接失败。", "关闭");
                                });
                                return;
                            }
                            // The in-memory user and the stored avatar are updated only after the
                            // upload has succeeded.
                            UserInfoHelper.LogInUser.HeadImage = result;
                            SettingHelper.SetHeadImage(result);
                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                // Displays the cropped file, not the processed bytes that were
                                // uploaded and stored.
                                headImage.Source = ImageSource.FromFile(imageFile);
                                await PopupHelper.ShowNotifyPopupFinish(this);
                            });
                        }
                    }
                    catch (Exception ee)
                    {
                        // Catches failures outside the upload call, such as opening the file or
                        // processing the image.
                        await PopupHelper.ShowError(this, ee, "更换头像错误");
                    }
                    finally
                    {
                        // Runs on every path, including the early returns, so the loading popup is
                        // always dismissed.
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            await PopupHelper.ShowLoading(this, false);
                        });
                    }
                }
            }.Show(this);
        }

        async void LogOutButton_Click(object sender, EventArgs e)
        {
            if (await DisplayAlert("注销登录", "确认注销登录该账户吗？", "注销", "点错了"))
            {
                // Clears the saved password and replaces the root page, discarding this page and
                // its navigation stack.
                SettingHelper.Password = null;
                Application.Current.MainPage = new FirstPage();
            }
        }

        void EditUserName_Tapped(object sender, EventArgs e)
        {
            // The modal push is not awaited, so this handler returns at once.
            Navigation.PushModalAsync(new EditUserNamePage());
        }

        /// <summary>
        /// Lets other code refresh the label, since OnAppearing will not reload it.
        /// </summary>
        public void EditUserName(string newUserName)
        {
            UserNameLabel.Text = newUserName;
        }

        void EditPassword_Tapped(object sender, EventArgs e)
        {
            Navigation.PushModalAsync(new EditPasswordPage());
        }

        void ChangeEmail_Tapped(object sender, EventArgs e)
        {
            Navigation.PushModalAsync(new ChangeEmailPage());
        }

        public void ChangeEmail(string newEmail)
        {
            EmailLabel.Text = newEmail;
        }

        void ChangePhoneNumber_Tapped(object sender, EventArgs e)
        {
            Navigation.PushModalAsync(new ChangePhoneNumberPage());
        }

        public void ChangePhoneNumber(string newPhoneNumber)
        {
            PhoneNumberLabel.Text = newPhoneNumber;
        }

        void About_Tapped(object sender, EventArgs e)
        {
            Navigation.PushModalAsync(new AboutPage());
        }

        void Other_Tapped(object sender, EventArgs e)
        {
            Navigation.PushModalAsync(new OtherPage());
        }
    }
}
