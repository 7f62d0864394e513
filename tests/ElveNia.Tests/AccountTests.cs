/*
 * Exercises sign-up, log-in, log-out and saved-credential flows end to end through Driver. Each
 * test starts a phone, taps buttons and types into named entries, then checks the screen lines,
 * popups and alerts that follow. Several tests also read SettingHelper directly to check what was
 * stored. Starting with keepSettings: true shows how stored settings act at the next start. One
 * case switches the API off through Driver.Api.Down and switches it back in a finally block.
 */
using ElveNia.Helpers;
using Xunit;

namespace ElveNia.Tests
{
    public class AccountTests
    {
        [Fact]
        public void SignUpWithRecommendCodeGivesVipDaysAndOpensLogIn()
        {
            // A fresh account for each run, because the diary service's adduser refuses an email
            // or phone number that is already registered.
            var account = Driver.NewEmail();
            var phone = Driver.Start();
            phone.Tap("Button 注册");
            phone.Type("AccountEntry", account);
            phone.Tap("Button 发送");
            phone.Shows("popup: 如果没收到邮件，请检查垃圾箱。");
            phone.Type("codeEntry", Driver.Code(account));
            phone.Type("PasswordEntry", "secret1");
            phone.Type("PasswordAgain", "secret1");
            // Recommend code 1 is the ID of the user seeded in the diary service, so the recommend
            // count is found and the ten extra VIP days popup is expected.
            phone.Type("RecommendEntry", "1");
            phone.Tap("Button 注册");
            // After sign-up succeeds, the app is expected on the log-in page with the new account
            // filled in and the password masked, one star per character (secret1 gives seven).
            phone.Shows("== LogInPage ==", "Entry Account: \"" + account + "\"", "Entry Password: \"*******\"", "popup: 推荐码正确，加送10天会员");
        }

        [Fact]
        public void SignUpChecksAnswerAsWritten()
        {
            var account = Driver.NewPhoneNumber();
            var phone = Driver.Start();
            phone.Tap("Button 注册");
            phone.Tap("Button 注册");
            phone.Shows("popup: 请输入邮箱或手机号");
            phone.Type("AccountEntry", account);
            phone.Tap("Button 注册");
            phone.Shows("popup: 请输入密码");
            // "short" has five characters. While the second entry is still empty, the mismatch
            // popup comes first. Once both entries match, the six-character minimum fails.
            phone.Type("PasswordEntry", "short");
            phone.Tap("Button 注册");
            phone.Shows("popup: 两次输入密码不一样，请检查后重试");
            phone.Type("PasswordAgain", "short");
            phone.Tap("Button 注册");
            phone.Shows("popup: 密码最小长度为6");
            phone.Type("PasswordEntry", "secret1");
            phone.Type("PasswordAgain", "secret1");
            // The code is sent for the first phone number. Changing the account afterwards must be
            // caught at sign-up by an alert that names the account the code went to.
            phone.Tap("Button 发送");
            phone.Shows("popup: 发送成功。");
            phone.Type("AccountEntry", Driver.NewPhoneNumber());
            phone.Tap("Button 注册");
            phone.Shows("alert: 错误 | 账号已从" + account + "改为");
            phone.Do("ok");
            phone.Type("AccountEntry", account);
            phone.Type("codeEntry", Driver.WrongCode(account));
            phone.Tap("Button 注册");
            phone.Shows("popup: 验证码不正确，请检查后重试");
            phone.Type("codeEntry", Driver.Code(account));
            // No user in the diary service has ID 99999 here, so the recommend check fails and the
            // app stays on SignUpPage.
            phone.Type("RecommendEntry", "99999");
            phone.Tap("Button 注册");
            phone.Shows("popup: 不存在该推荐码，请检查后重试。", "== SignUpPage ==");
        }

        [Fact]
        public void SignUpWithRegisteredAccountOffersLogIn()
        {
            var phone = Driver.Start();
            phone.Tap("Button 注册");
            // This number is the seeded user's, so sending a code is refused with an offer to log
            // in. Answering yes opens LogInPage with the number filled in.
            phone.Type("AccountEntry", "12345678900");
            phone.Tap("Button 发送");
            phone.Shows("alert: 注册失败 | 该手机号已注册，是否登录该账号？ | [登录] [取消]");
            phone.Do("yes");
            phone.Shows("== LogInPage ==", "Entry Account: \"12345678900\"");
        }

        [Fact]
        public void LogInOpensMainPageAndSavesTheAccount()
        {
            var phone = Driver.Start();
            phone.Tap("Button 登录");
            phone.Tap("Button 使用测试账号");
            phone.Shows("Entry Account: \"tester@sample.example\"", "popup: 密码：TEST_PASSWORD");
            phone.Tap("Button 登录");
            phone.Shows("tabs: *1 日记本  2 我的", "== DiariesPage ==");
            // A successful log-in must store both the account and the password, which the
            // saved-account test depends on at the next start.
            Assert.Equal("tester@sample.example", SettingHelper.Account);
            Assert.Equal("TEST_PASSWORD", SettingHelper.Password);
        }

        [Fact]
        public void LogInChecksAnswerAsWritten()
        {
            var phone = Driver.Start();
            phone.Tap("Button 登录");
            phone.Tap("Button 登录");
            phone.Shows("popup: 请输入账号。");
            phone.Type("Account", "someone");
            phone.Tap("Button 登录");
            phone.Shows("popup: 请输入密码。");
            phone.Type("Password", "secret1");
            phone.Tap("Button 登录");
            // "someone" is neither an email address nor a phone number, so the format popup is
            // expected rather than a log-in attempt.
            phone.Shows("popup: 手机号或邮箱格式不正确");
            phone.Type("Account", "12345678900");
            phone.Tap("Button 登录");
            // The account is well formed but the password does not match the seeded user's, so the
            // diary service finds no user and the app shows the credential error.
            phone.Shows("alert: 登录失败 | 用户名或密码错误，请检查后重试。");
            phone.Do("ok");
            try
            {
                // With the API marked down, the same tap must give the connection error instead.
                // The finally block resets Down so a failing assertion does not leave later tests
                // without a server.
                Driver.Api.Down = true;
                phone.Tap("Button 登录");
                phone.Shows("alert: 登录失败 | 服务器连接错误");
                phone.Do("ok");
            }
            finally
            {
                Driver.Api.Down = false;
            }
        }

        [Fact]
        public void SavedAccountLogsInAtStartUnlessItsPasswordIsStale()
        {
            Driver.LogInTestUser();
            Driver.Start(keepSettings: true).Shows("tabs: *1 日记本", "== DiariesPage ==");
            // A stale stored password makes the automatic log-in at start fail. The app is then
            // expected on FirstPage with the failure alert rather than on the diaries.
            SettingHelper.Password = "stale-password";
            var phone = Driver.Start(keepSettings: true);
            phone.Shows("== FirstPage ==", "alert: 登录失败 | 用户名或密码错误");
            phone.Do("ok");
        }

        [Fact]
        public void LogOutClearsThePasswordButKeepsTheAccount()
        {
            var phone = Driver.LogInTestUser();
            phone.Do("tab 2");
            phone.Tap("Button 注销登录");
            phone.Shows("alert: 注销登录 | 确认注销登录该账户吗？ | [注销] [点错了]");
            phone.Do("yes");
            phone.Shows("== FirstPage ==");
            // Log-out empties only the stored password. The account stays, so the next log-in page
            // shows it filled in with a blank password.
            Assert.Equal("", SettingHelper.Password);
            phone = Driver.Start(keepSettings: true);
            phone.Tap("Button 登录");
            phone.Shows("Entry Account: \"tester@sample.example\"", "Entry Password: \"\"");
        }

        [Fact]
        public void AccountFormats()
        {
            // A bare domain with no @ must fail, while a dotted, hyphenated address passes.
            Assert.True(UserInfoHelper.IsEmail("a.b-c@mail.sample.example"));
            Assert.False(UserInfoHelper.IsEmail("sample.example"));
            // Phone numbers need eleven digits. 19912345678 passes, 11912345678 differs only in
            // its second digit and fails, and the ten-digit 1991234567 fails on length.
            Assert.True(UserInfoHelper.IsPhoneNumber("19912345678"));
            Assert.False(UserInfoHelper.IsPhoneNumber("11912345678"));
            Assert.False(UserInfoHelper.IsPhoneNumber("1991234567"));
        }

        [Fact]
        public void PasswordIsStoredEncryptedAndEmptyClearsIt()
        {
            Driver.Start();
            SettingHelper.Password = "秘密password";
            // The raw stored value must not contain the plain text. Reading SettingHelper.Password
            // must still give the original back, Chinese characters included.
            Assert.DoesNotContain("password", SettingHelper.Get("Password"));
            Assert.Equal("秘密password", SettingHelper.Password);
            SettingHelper.Password = "";
            // An empty password leaves an empty raw value rather than an encoded form of the empty
            // string.
            Assert.Equal("", SettingHelper.Get("Password"));
        }
    }
}
