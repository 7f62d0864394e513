/*
 * Checks the format of email addresses and phone numbers, and holds the logged-in user and a fixed
 * test account.
 */
using System.Text.RegularExpressions;

namespace ElveNia.Helpers
{
    class UserInfoHelper
    {
        public static bool IsEmail(string email)
        {
            // Surrounding whitespace is accepted, and the last domain part needs at least two
            // letters or digits.
            string matchEmailPattern = @"^\s*([a-zA-Z0-9_\.\-])+\@(([a-zA-Z0-9\-])+\.)+([a-zA-Z0-9]{2,})\s*$";
            return Regex.IsMatch(email, matchEmailPattern, RegexOptions.IgnoreCase);

        }

        public static bool IsPhoneNumber(string phoneNumber)
        {
            // Matches exactly eleven digits starting 12 to 19, with no spaces, dashes or country
            // code.
            string ex = @"^(12|13|14|15|16|17|18|19)\d{9}$";
            return Regex.IsMatch(phoneNumber, ex, RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// 登录状态用户
        /// </summary>
        public static Model.User LogInUser { get; set; } = null;

        /// <summary>
        /// 测试用的账户
        /// </summary>
        public static Model.User TestUser { get; } = new Model.User()
        {
            Email = "tester@sample.example",
            Password = "TEST_PASSWORD",
            PhoneNumber = "12345678900",
        };
    }
}
