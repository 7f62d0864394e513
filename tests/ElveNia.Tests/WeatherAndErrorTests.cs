/*
 * Covers the weather and location buttons on the write page, which rely on a GPS fix, and the
 * report sent when opening a diary fails unexpectedly. ELVENIA_GPS and the Driver relays control
 * what the app can reach, and finally blocks restore them for later tests.
 */
using System;
using Xunit;

namespace ElveNia.Tests
{
    public class WeatherAndErrorTests
    {
        [Fact]
        public void WeatherAndLocationComeFromTheGpsFix()
        {
            var phone = Driver.SignUpAndLogIn(Driver.NewEmail());
            phone.Tap("Button add.png");
            // The button for an entry sits on the next screen line, hence N plus one. Without
            // ELVENIA_GPS, getting the position is reported as unsupported.
            phone.Do("tap " + (phone.N("WeatherEntry") + 1));
            phone.Shows("alert: 获取失败 | 不支持获取位置。");
            phone.Do("ok");
            try
            {
                Environment.SetEnvironmentVariable("ELVENIA_GPS", "39.90,-116.40");
                phone.Do("tap " + (phone.N("WeatherEntry") + 1));
                phone.Do("tap " + (phone.N("LocationEntry") + 1));
                // Latitude 39.90 reads as north, and the negative longitude reads as west. With no
                // weather service, the weather entry falls back to the coordinates.
                phone.Shows("Entry WeatherEntry: \"无天气服务（北纬39.90 西经116.40）\"", "Entry LocationEntry: \"北纬39.90 西经116.40\"");
                // With the API down, weather and location fail with different messages.
                Driver.Api.Down = true;
                phone.Do("tap " + (phone.N("WeatherEntry") + 1));
                phone.Shows("alert: 获取失败 | 获取失败。");
                phone.Do("ok");
                phone.Do("tap " + (phone.N("LocationEntry") + 1));
                phone.Shows("alert: 获取失败 | 服务器连接错误。");
                phone.Do("ok");
            }
            finally
            {
                Environment.SetEnvironmentVariable("ELVENIA_GPS", null);
                Driver.Api.Down = false;
            }
        }

        [Fact]
        public void UnexpectedFailureIsReportedToTheServer()
        {
            var phone = Driver.SignUpAndLogIn(Driver.NewEmail());
            phone.Tap("Button add.png");
            phone.Type("titleEntry", "富文本");
            phone.Tap("Button 保存");
            try
            {
                // With the RTF relay down, opening the diary fails with a generic alert, and the
                // server log then holds a report carrying App.Version and the viewing error.
                Driver.Rtf.Down = true;
                phone.Tap("Item 富文本");
                phone.Shows("alert: 出现错误 | 出现未知错误");
                phone.Do("ok");
            }
            finally
            {
                Driver.Rtf.Down = false;
            }
            Assert.Matches("exception report \\(ElveNia " + App.Version + ", .+\\): 浏览日记错误", Driver.ServerLog);
        }
    }
}
