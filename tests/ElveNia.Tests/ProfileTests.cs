/*
 * Drives the Mine tab and the pages it opens: nickname, password, email, phone number, head image,
 * about, and other clients. Most tests start from a new account made by Driver.SignUpAndLogIn.
 * Tests that check refusals for the shared test account log in with Driver.LogInTestUser first and
 * then switch to a new account. Codes the server sends are read back from the captured server log
 * through Driver.Code and Driver.WrongCode. Results are checked on screen and in SettingHelper,
 * and Driver.Start(keepSettings: true) restarts the app to show what was kept.
 */
using System;
using System.IO;
using ElveNia.Helpers;
using SkiaSharp;
using Xunit;

namespace ElveNia.Tests
{
    public class ProfileTests
    {
        [Fact]
        public void MinePageShowsWhatIsNotSetAndNicknameChanges()
        {
            // An account signed up with a phone number has no nickname and no email. Numbers from
            // NewPhoneNumber begin with 13, which the phone cell shows.
            var phone = Driver.SignUpAndLogIn(Driver.NewPhoneNumber());
            phone.Do("tab 2");
            phone.Shows("Cell 昵称 | 无昵称", "Cell 邮箱 | 未绑定邮箱", "Cell 手机 | 13");
            phone.Tap("Cell 昵称");
            // Confirming an empty nickname keeps the edit page open and shows a popup.
            phone.Tap("Button 确定");
            phone.Shows("== EditUserNamePage ==", "popup: 昵称不能为空");
            phone.Type("EditEntry", "小明");
            phone.Tap("Button 确定");
            phone.Shows("== MinePage ==", "Cell 昵称 | 小明", "popup: 完成");
            // A restart that keeps settings still shows the new nickname.
            phone = Driver.Start(keepSettings: true);
            phone.Do("tab 2");
            phone.Shows("Cell 昵称 | 小明");
        }

        [Fact]
        public void PasswordChangeChecksThenTakesTheNewOne()
        {
            var phone = Driver.LogInTestUser();
            phone.Do("tab 2");
            phone.Tap("Cell 更改密码");
            phone.Tap("Button 确认修改");
            // With every field empty, the test account's password change is refused outright.
            phone.Shows("popup: 不能修改测试账号的密码。");
            phone = Driver.SignUpAndLogIn(Driver.NewEmail());
            phone.Do("tab 2");
            phone.Tap("Cell 更改密码");
            // A wrong old password brings back a server alert. After that, a new password shorter
            // than six characters and then a mismatched repeat are each refused with a popup.
            phone.Type("oldPassword", "wrong1");
            phone.Tap("Button 确认修改");
            phone.Shows("alert: 修改失败 | 原密码错误，请检查后重试。");
            phone.Do("ok");
            phone.Type("oldPassword", "secret1");
            phone.Type("newPassword", "new1");
            phone.Tap("Button 确认修改");
            phone.Shows("popup: 密码最小长度为6");
            phone.Type("newPassword", "secret2");
            phone.Tap("Button 确认修改");
            phone.Shows("popup: 两次密码输入不同。");
            phone.Type("passwordAgain", "secret2");
            phone.Tap("Button 确认修改");
            phone.Shows("== MinePage ==");
            // A successful change stores the new password in settings, and a restart that keeps
            // settings opens straight on the tabs.
            Assert.Equal("secret2", SettingHelper.Password);
            Driver.Start(keepSettings: true).Shows("tabs: *1 日记本");
            // For an account signed up with a phone number, the same change ends in an alert and
            // the stored password stays secret1.
            phone = Driver.SignUpAndLogIn(Driver.NewPhoneNumber());
            phone.Do("tab 2");
            phone.Tap("Cell 更改密码");
            phone.Type("oldPassword", "secret1");
            phone.Type("newPassword", "secret2");
            phone.Type("passwordAgain", "secret2");
            phone.Tap("Button 确认修改");
            phone.Shows("alert: 修改失败");
            phone.Do("ok");
            Assert.Equal("secret1", SettingHelper.Password);
        }

        [Fact]
        public void EmailChangeRefusesWhatItShouldThenChangesWithTheCode()
        {
            var phone = Driver.LogInTestUser();
            phone.Do("tab 2");
            phone.Tap("Cell 邮箱");
            phone.Tap("Button 发送");
            // The test account's email cannot be changed.
            phone.Shows("popup: 不能修改测试账号的邮箱");
            var email = Driver.NewEmail();
            phone = Driver.SignUpAndLogIn(email);
            phone.Do("tab 2");
            phone.Tap("Cell 邮箱");
            phone.Type("EmailEntry", email);
            phone.Tap("Button 发送");
            // The same address as now is refused while the password is still empty, so this check
            // comes first. The password check, an already registered address, and a malformed
            // address follow in turn.
            phone.Shows("popup: 新邮箱不能和原邮箱相同");
            phone.Type("EmailEntry", "tester@sample.example");
            phone.Tap("Button 发送");
            phone.Shows("popup: 密码错误");
            phone.Type("PasswordEntry", "secret1");
            phone.Tap("Button 发送");
            phone.Shows("alert: 修改失败 | 该邮箱已注册，是否登录该账号？");
            phone.Do("no");
            phone.Type("EmailEntry", "not-an-address");
            phone.Tap("Button 发送");
            phone.Shows("popup: 邮件地址格式不正确");
            var newEmail = Driver.NewEmail();
            phone.Type("EmailEntry", newEmail);
            phone.Tap("Button 发送");
            // WrongCode always differs from the last code sent, so confirming with it is refused.
            phone.Type("codeEntry", Driver.WrongCode(newEmail));
            phone.Tap("Button 确定");
            phone.Shows("popup: 验证码不正确，请检查后重试。");
            phone.Type("codeEntry", Driver.Code(newEmail));
            // The code was sent to newEmail, so switching the address before confirming is caught.
            // The alert names both addresses and asks for a new code.
            phone.Type("EmailEntry", email);
            phone.Tap("Button 确定");
            phone.Shows("alert: 错误 | 邮箱已从" + newEmail + "改为" + email + "，请重新发送验证码。");
            phone.Do("ok");
            phone.Type("EmailEntry", newEmail);
            phone.Tap("Button 确定");
            // Switching back to the address the code was sent to succeeds, and the account stored
            // in settings becomes the new email.
            phone.Shows("== MinePage ==", "Cell 邮箱 | " + newEmail);
            Assert.Equal(newEmail, SettingHelper.Account);
        }

        [Fact]
        public void PhoneChangeWithTheCodeKeepsAnEmailAccount()
        {
            var email = Driver.NewEmail();
            // The account is created with an email, so binding a phone number must leave the
            // stored account unchanged.
            var phone = Driver.SignUpAndLogIn(email);
            phone.Do("tab 2");
            phone.Tap("Cell 手机");
            var number = Driver.NewPhoneNumber();
            phone.Type("PasswordEntry", "secret1");
            phone.Type("PhoneNumberEntry", number);
            phone.Tap("Button 发送");
            phone.Shows("popup: 短信发送成功");
            phone.Type("codeEntry", Driver.Code(number));
            phone.Tap("Button 确定");
            phone.Shows("== MinePage ==", "Cell 手机 | " + number);
            Assert.Equal(email, SettingHelper.Account);
        }

        [Fact]
        public void HeadImageIsCroppedShrunkSentAndShown()
        {
            // Writes a 640 by 400 orange PNG to the temp folder, which the album pick returns
            // through ELVENIA_PHOTO.
            var photo = Path.Combine(Path.GetTempPath(), "elvenia-photo.png");
            using (var bitmap = new SKBitmap(640, 400))
            {
                new SKCanvas(bitmap).Clear(SKColors.Orange);
                File.WriteAllBytes(photo, SKImage.FromBitmap(bitmap).Encode(SKEncodedImageFormat.Png, 100).ToArray());
            }
            var phone = Driver.SignUpAndLogIn(Driver.NewEmail());
            phone.Do("tab 2");
            // Tapping the first line of the Mine tab opens the photo sheet.
            Assert.Null(phone.Do("tap 1"));
            phone.Shows("sheet: 选择照片 | [拍照] [从相册获取] [取消]");
            // Choosing 拍照 leaves logo.png as the head image.
            phone.Do("pick 拍照");
            phone.Shows("Image logo.png");
            try
            {
                // The variable is set only around the album pick and is cleared in finally, so no
                // other test receives the photo.
                Environment.SetEnvironmentVariable("ELVENIA_PHOTO", photo);
                Assert.Null(phone.Do("tap 1"));
                phone.Do("pick 从相册获取");
            }
            finally
            {
                Environment.SetEnvironmentVariable("ELVENIA_PHOTO", null);
            }
            // The cropped copy in the temp folder, named with elvenia-crop-, is shown, and a popup
            // reports that it is done.
            phone.Shows("Image " + Path.GetTempPath() + "elvenia-crop-", "popup: 完成");
            var head = File.ReadAllBytes(SettingHelper.HeadImagePath);
            // The saved head image is at most 10 KB and 132 by 132 pixels, so the 640 by 400 photo
            // was cropped to a square and shrunk.
            Assert.True(head.Length <= 10 * 1024);
            using (var image = SKBitmap.Decode(head))
            {
                Assert.Equal(132, image.Width);
                Assert.Equal(132, image.Height);
            }
            // After logging out and back in, the head image is loaded from the saved path.
            phone.Tap("Button 注销登录");
            phone.Do("yes");
            phone.Tap("Button 登录");
            phone.Shows("Image " + SettingHelper.HeadImagePath);
        }

        [Fact]
        public void AboutAndOtherClientsOpen()
        {
            var phone = Driver.LogInTestUser();
            phone.Do("tab 2");
            phone.Tap("Cell 关于映天日记");
            // The version label shows App.Version.
            phone.Shows("== AboutPage ==", "Label 映天日记", "Label 版本 " + App.Version);
            phone.Do("back");
            phone.Tap("Cell 其他客户端");
            phone.Shows("== OtherPage ==", "Windows");
        }
    }
}
