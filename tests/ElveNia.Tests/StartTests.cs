/*
 * Checks the app's first screens. A fresh start shows FirstPage, and MainPage holds DiariesPage
 * and MinePage as its two tabs, each wrapped in a NavigationPage. On the first page, 登录 opens the
 * log-in page, and back returns without a message.
 */
using System.Linq;
using ElveNia.Pages;
using Xamarin.Forms;
using Xunit;

namespace ElveNia.Tests
{
    public class StartTests
    {
        [Fact]
        public void AppStartsOnFirstPageAndMainPageHoldsBothTabs()
        {
            var phone = Driver.Start();
            Assert.IsType<FirstPage>(phone.App.MainPage);
            var tabs = new MainPage().Children.Select(p => ((NavigationPage)p).CurrentPage).ToList();
            Assert.IsType<DiariesPage>(tabs[0]);
            Assert.IsType<MinePage>(tabs[1]);
            // Reflection reads the non-public fields BottomTip and UserNameLabel to check that
            // each page built its named views.
            Assert.NotNull(typeof(DiariesPage).GetField("BottomTip", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(tabs[0]));
            Assert.NotNull(typeof(MinePage).GetField("UserNameLabel", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(tabs[1]));
        }

        [Fact]
        public void LogInOpensAndBackReturns()
        {
            var phone = Driver.Start();
            phone.Shows("== FirstPage ==", "Button 注册", "Button 登录");
            phone.Tap("Button 登录");
            phone.Shows("== LogInPage ==", "Entry Account", "Entry Password");
            Assert.Null(phone.Do("back"));
            phone.Shows("== FirstPage ==");
        }
    }
}
