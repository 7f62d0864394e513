/*
 * Drives the diary screens end to end through the Driver helpers. Each test signs up a new
 * account, so diaries from other tests never appear in its list. Write fills the write page for a
 * day counted back from today and saves it, and most tests build their data with it before
 * checking screen text. Tests set Driver.Api.Down to cut the app off from the diary API partway
 * through, and they reset it in finally because later tests run one at a time over the same relay.
 * The last test calls TimeConverter directly instead of going through the screen.
 */
using System;
using System.Globalization;
using ElveNia.Pages;
using Xunit;

namespace ElveNia.Tests
{
    public class DiaryTests
    {
        /// <summary>
        /// Gives a day relative to today as yyyy-MM-dd, the form the date picker shows and the date
        /// command takes. Day(0) is today and Day(1) is yesterday.
        /// </summary>
        static string Day(int daysAgo)
        {
            return DateTime.Today.AddDays(-daysAgo).ToString("yyyy-MM-dd");
        }

        static void Write(Phone.Phone phone, int daysAgo, string title, string content, bool markdown = false)
        {
            phone.Tap("Button add.png");
            // Commands address a view by its screen line number, so N finds the date picker's line
            // before the date is set.
            phone.Do("date " + phone.N("DatePicker") + " " + Day(daysAgo));
            phone.Type("titleEntry", title);
            if (markdown)
            {
                phone.Do("toggle " + phone.N("Switch"));
            }
            phone.Type("contentEditor", content);
            phone.Tap("Button 保存");
        }

        [Fact]
        public void ListShowsNewestFirstTenAtATimeAndRefreshes()
        {
            var phone = Driver.SignUpAndLogIn(Driver.NewEmail());
            // Writes twelve diaries, from 12 days ago up to yesterday, so 第1篇 is the newest and
            // 第12篇 the oldest.
            for (int i = 12; i >= 1; i--)
            {
                Write(phone, i, "第" + i + "篇", "内容" + i);
            }
            // The first load brings ten of the twelve. The newest, dated yesterday in yy/MM/dd, is
            // on top, and the loading label shows that more can come.
            phone.Shows("List rows 1-6 of 10", "Item 第1篇 | " + DateTime.Today.AddDays(-1).ToString("yy/MM/dd") + "  ", "Label 正在加载更多");
            // One scroll loads the next page, and only two diaries are left, so the count goes
            // from 10 to 12.
            phone.Do("scroll 1");
            phone.Shows("List rows 1-6 of 12");
            phone.Do("scroll 1");
            phone.Do("scroll 1");
            // After two more scrolls the last rows end on the oldest diary. With nothing left to
            // load, the loading label is gone.
            phone.Shows("List rows 7-12 of 12", "Item 第12篇");
            Assert.DoesNotContain("正在加载更多", phone.Screen());
            // Refreshing drops back to the first ten, with more to load again.
            phone.Do("refresh 1");
            phone.Shows("List rows 1-6 of 10", "Label 正在加载更多");
        }

        [Fact]
        public void WriteAndViewMarkdownAndPlainDiaries()
        {
            var phone = Driver.SignUpAndLogIn(Driver.NewEmail());
            phone.Tap("Button add.png");
            phone.Shows("== WritePage ==", "DatePicker datePicker: " + Day(0), "Button 获取");
            phone.Type("titleEntry", "标记");
            phone.Do("toggle " + phone.N("Switch"));
            // The preview shows a heading and then a paragraph, so the typed backslash-n pair
            // splits the content into lines.
            phone.Type("contentEditor", "# 标题\\n正文 **粗**");
            phone.Shows("WebView: <h1>标题</h1> <p>正文 <strong>粗</strong></p>");
            phone.Tap("Button 保存");
            // This diary has an empty title, which the list shows as 无标题, and it is written with
            // the switch left alone.
            Write(phone, 1, "", "昨天\\n下雨了");
            // List items show the title and the raw content, with each line break shown as a
            // space.
            phone.Shows("Item 标记 | ", "| # 标题 正文 **粗**", "Item 无标题 | ", "| 昨天 下雨了");
            phone.Tap("Item 标记");
            phone.Shows("== ViewPage ==", "Label 标记", "WebView: <h1>标题</h1>");
            phone.Do("back");
            phone.Tap("Item 无标题");
            // The plain diary is also shown as HTML, with each line in its own paragraph inside a
            // div.
            phone.Shows("== ViewPage ==", "WebView: <div", ">昨天</p>", ">下雨了</p>");
        }

        [Fact]
        public void WritePageKeepsDatesInRangeAndAsksBeforeLosingEdits()
        {
            var phone = Driver.SignUpAndLogIn(Driver.NewEmail());
            phone.Tap("Button add.png");
            // Tomorrow is outside the allowed range. After each refusal the picker goes back to
            // today.
            phone.Do("date 2 " + DateTime.Today.AddDays(1).ToString("yyyy-MM-dd"));
            phone.Shows("alert: 日期范围错误");
            phone.Do("ok");
            phone.Do("date 2 2009-12-31");
            phone.Shows("alert: 日期范围错误");
            phone.Do("ok");
            phone.Shows("DatePicker datePicker: " + Day(0));
            // Typing a title leaves unsaved edits, so the following date change asks whether to
            // save.
            phone.Type("titleEntry", "未存");
            phone.Do("date 2 " + Day(3));
            phone.Shows("alert: 未保存 | 检测到日记已修改但未保存，是否保存？ | [保存] [不保存]");
            // Answering yes saves 未存 under today and loads the chosen day, which has no diary, so
            // the title is empty. Both titles show in the list at the end.
            phone.Do("yes");
            phone.Shows("DatePicker datePicker: " + Day(3), "Entry titleEntry: \"\"");
            // The 获取 button shows on today's write page but not once an earlier day is loaded.
            Assert.DoesNotContain("Button 获取", phone.Screen());
            phone.Type("titleEntry", "三天前");
            // Leaving with unsaved edits also asks first, and yes saves 三天前 before returning to
            // the list.
            phone.Do("back");
            phone.Shows("alert: 未保存");
            phone.Do("yes");
            phone.Shows("Item 未存", "Item 三天前");
        }

        [Fact]
        public void WritePageKeepsWorkingAndKeepsEditsWhileTheServerIsDown()
        {
            var phone = Driver.SignUpAndLogIn(Driver.NewEmail());
            try
            {
                // With the API down, opening the write page reports a load error, but the page can
                // still be typed in.
                Driver.Api.Down = true;
                phone.Tap("Button add.png");
                phone.Shows("alert: 加载错误");
                phone.Do("ok");
                phone.Type("titleEntry", "未加载");
                Driver.Api.Down = false;
                phone.Do("date 2 " + Day(1));
                phone.Type("titleEntry", "没存上");
                Driver.Api.Down = true;
                // A failed save keeps the write page open with its title as typed.
                phone.Tap("Button 保存");
                phone.Shows("alert: 保存失败");
                phone.Do("ok");
                phone.Shows("== WritePage ==", "Entry titleEntry: \"没存上\"");
                // The date change asks about the unsaved edits. Answering no skips saving, the
                // load of the new day fails, and the page stays on the previous day with the edits
                // kept.
                phone.Do("date 2 " + Day(2));
                phone.Do("no");
                phone.Shows("alert: 加载错误");
                phone.Do("ok");
                phone.Shows("DatePicker datePicker: " + Day(1), "Entry titleEntry: \"没存上\"");
                Assert.DoesNotContain("crash:", phone.Screen());
            }
            finally
            {
                // Resetting here means a failed assertion cannot leave the relay down for the next
                // test.
                Driver.Api.Down = false;
            }
        }

        [Fact]
        public void EditFromViewWarnsForRichTextAndSavingClosesBoth()
        {
            var phone = Driver.SignUpAndLogIn(Driver.NewEmail());
            Write(phone, 2, "原题", "原文");
            phone.Tap("Item 原题");
            // Editing from the view page first warns in an alert. Answering yes opens the write
            // page filled with the diary.
            phone.Tap("Button 修改");
            phone.Shows("alert: 提示 | 安卓端暂不支持富文本编辑");
            phone.Do("yes");
            phone.Shows("== WritePage ==", "Entry titleEntry: \"原题\"", "Editor contentEditor: \"原文\"");
            phone.Type("titleEntry", "新题");
            phone.Tap("Button 保存");
            // Saving closes both the write page and the view page and lands on the list showing
            // the new title.
            phone.Shows("== DiariesPage ==", "Item 新题 | ");
        }

        [Fact]
        public void DeleteFromViewAsksFirst()
        {
            var phone = Driver.SignUpAndLogIn(Driver.NewEmail());
            Write(phone, 0, "要删", "内容");
            phone.Tap("Item 要删");
            phone.Tap("Button 删除");
            // Declining the confirmation leaves the diary and the view page as they were.
            phone.Do("no");
            phone.Shows("== ViewPage ==");
            phone.Tap("Button 删除");
            phone.Shows("alert: 确认删除 | 确认删除该日记吗？该操作不可恢复！");
            phone.Do("yes");
            phone.Shows("== DiariesPage ==", "List empty");
            // The list is still empty after a refresh, so the diary was removed on the server as
            // well as on screen.
            phone.Do("refresh 1");
            phone.Shows("List empty");
        }

        [Fact]
        public void TimeConverterShowsDateAndWeekday()
        {
            // The weekday name follows the current culture, so zh-CN is set first.
            CultureInfo.CurrentCulture = new CultureInfo("zh-CN");
            // The number 261210 splits into the pairs 26, 12 and 10, printed with slashes and
            // followed by two spaces and the weekday.
            Assert.Equal("26/12/10  周四", new TimeConverter().Convert(261210, typeof(string), null, CultureInfo.CurrentCulture));
        }
    }
}
