/*
 * This page edits a single day's diary entry, which it loads from and saves to a web API. On
 * appearing it takes a DiaryModel from the BindingContext, or fetches today's entry, and LoadDiary
 * copies that model into the controls. Each change handler then writes its control's value back
 * into DiaryModel and sets haveEdit, which decides whether leaving the page or picking another
 * date first asks to save. Save encodes the content by its format and posts it. The loadFinish and
 * datePickerBack flags stop the date handler from reacting to date changes the page makes itself.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Newtonsoft.Json;
using HeyRed.MarkdownSharp;
using ElveNia.Helpers;
using ElveNia.Model;
using MineNor.Helpers;

namespace ElveNia.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WritePage : ContentPage
    {
        /// <summary>
        /// The entry being edited. It is null until OnAppearing or GetDiary assigns it, and every
        /// change handler returns early while it is null.
        /// </summary>
        private DiaryModel DiaryModel { get; set; }
        /// <summary>
        /// Set by every edit handler and cleared at the end of LoadDiary and after a successful
        /// Save. It drives the unsaved-changes prompt in OnDisappearing and
        /// DatePicker_DateSelected.
        /// </summary>
        private bool haveEdit = false;
        /// <summary>
        /// False while OnAppearing loads, so a DateSelected raised when LoadDiary sets
        /// datePicker.Date does not start another fetch.
        /// </summary>
        private bool loadFinish = true;
        /// <summary>
        /// Set just before the picker is reset to its old date, so the DateSelected raised by that
        /// reset is skipped once and then cleared.
        /// </summary>
        private bool datePickerBack = false;

        public WritePage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Diary.Time holds the day as a yyMMdd integer, so its string form is parsed back with
        /// that exact pattern under the invariant culture.
        /// </summary>
        private void LoadDiary()
        {
            datePicker.Date = DateTime.ParseExact(DiaryModel.Diary.Time.ToString(), "yyMMdd", System.Globalization.CultureInfo.InvariantCulture);
            // The location and weather buttons query the device's current position, so they are
            // shown only when the entry is for today's yyMMdd.
            if (DiaryModel.Diary.Time.ToString() != DateTime.Now.ToString("yyMMdd"))
            {
                getLocationButton.IsVisible = getWeatherButton.IsVisible = false;
            }
            else
            {
                getLocationButton.IsVisible = getWeatherButton.IsVisible = true;
            }

            titleEntry.Text = DiaryModel.Diary.Title ?? "";
            WeatherEntry.Text = DiaryModel.Diary.Weather ?? "";
            LocationEntry.Text = DiaryModel.Diary.Location ?? "";
            FeelingEntry.Text = DiaryModel.Diary.Feelings ?? "";
            // Setting these controls raises their TextChanged and Toggled handlers, which write
            // the same values back and set haveEdit.
            contentEditor.Text = DiaryModel.DiaryContent;
            if (DiaryModel.Diary.UseMarkdown)
            {
                markdownSwitch.IsToggled = true;
            }
            else
            {
                markdownSwitch.IsToggled = false;
            }
            // Must come after all the control assignments above, because their handlers have just
            // set haveEdit to true.
            haveEdit = false;
        }

        /// <summary>
        /// time is a yyMMdd integer. A null reply throws before DiaryModel is touched, so callers
        /// keep the previous model. An ID of 0 means no entry exists for that day, and a blank
        /// model with null content bytes and Markdown off is built. Markdown content is stored as
        /// UTF-16 bytes and decoded directly. Other content is treated as binary RTF, sent
        /// base64-encoded in a one-element array to the conversion service, and read back as the
        /// first element of the returned string array.
        /// </summary>
        private async Task GetDiary(int time)
        {
            string str = await WebApiHelper.PostData("Diary", "GetDiary", "{\"userID\":\"" + UserInfoHelper.LogInUser.ID + "\", \"time\":\"" + time + "\"}", true);
            Diary diary = JsonConvert.DeserializeObject<Diary>(str);
            if (diary == null)
            {
                // Lets the caller's catch show the load error.
                throw new Exception();
            }

            if (diary.ID == 0)
            {
                DiaryModel = new DiaryModel()
                {
                    Title = "",
                    ID = 0,
                    DiaryContent = "",
                    Time = time,
                    Diary = new Diary()
                    {
                        ID = 0,
                        DiaryContent = null,
                        Feelings = "",
                        Weather = "",
                        Location = "",
                        LastEditTime = DateTime.Now,
                        Time = time,
                        Title = "",
                        UseMarkdown = false,
                        UserID = UserInfoHelper.LogInUser.ID,
                    },
                };
            }
            else
            {
                string content;
                if (diary.UseMarkdown)
                {
                    content = Encoding.Unicode.GetString(diary.DiaryContent);
                }
                else
                {
                    string[] postData = new string[1] { Convert.ToBase64String(diary.DiaryContent) };
                    str = await WebApiHelper.PostData2("Rtf", "BinaryRtf2Txt", JsonConvert.SerializeObject(postData));
                    content = JsonConvert.DeserializeObject<string[]>(str)[0];
                }

                DiaryModel = new DiaryModel()
                {
                    Title = diary.Title,
                    ID = diary.ID,
                    DiaryContent = content,
                    Time = diary.Time,
                    Diary = diary,
                };
            }
        }

        /// <summary>
        /// DiaryModel persists between appearances. An existing model, including any unsaved edits
        /// in it, is reloaded into the controls instead of being fetched again. Any failure in the
        /// fetch or in LoadDiary shows one server-error alert, and loadFinish is restored in the
        /// finally.
        /// </summary>
        protected async override void OnAppearing()
        {
            base.OnAppearing();
            loadFinish = false;
            try
            {
                if (BindingContext != null)
                {
                    if (BindingContext is DiaryModel)
                    {
                        DiaryModel = BindingContext as DiaryModel;
                    }
                }

                if (DiaryModel == null)
                {
                    // Today's date, formatted yyMMdd and parsed to an int, is the key GetDiary
                    // expects.
                    await GetDiary(int.Parse(DateTime.Now.ToString("yyMMdd")));
                }

                LoadDiary();
            }
            catch
            {
                await DisplayAlert("加载错误", "服务器连接错误", "关闭");
            }
            finally
            {
                loadFinish = true;
            }
        }

        /// <summary>
        /// The save result is not inspected here. After the save, the list page is refreshed
        /// directly when no modal page is open. Otherwise it is flagged for a later refresh and
        /// this modal is popped.
        /// </summary>
        protected async override void OnDisappearing()
        {
            base.OnDisappearing();
            if (haveEdit && await DisplayAlert("未保存", "检测到日记已修改但未保存，是否保存？", "保存", "不保存"))
            {
                await Save();
                if (Navigation.ModalStack.Count == 0)
                {
                    await DiariesPage.Current.Refresh();
                }
                else
                {
                    DiariesPage.Current.NeedRefresh = true;
                    await Navigation.PopModalAsync();
                }
            }
        }

        /// <summary>
        /// The page uses a two-row layout: with Markdown on, the editor takes one row and the
        /// preview takes the other; with it off, the editor spans both rows. When called from the
        /// Toggled handler the switch already has this value, so setting it again does not re-raise
        /// the event.
        /// </summary>
        private void UseMarkdown(bool use)
        {
            DiaryModel.Diary.UseMarkdown = use;
            if (use)
            {
                markdownSwitch.IsToggled = true;
                webView.IsVisible = true;
                Grid.SetRowSpan(contentEditor, 1);
            }
            else
            {
                markdownSwitch.IsToggled = false;
                webView.IsVisible = false;
                Grid.SetRowSpan(contentEditor, 2);
            }
        }

        /// <summary>
        /// Renders the current text to HTML with MarkdownSharp. A fixed placeholder is shown while
        /// the content is null or empty, so the preview is never blank.
        /// </summary>
        private void TranslateMarkdown()
        {
            Markdown mark = new Markdown();
            webView.Source = new HtmlWebViewSource()
            {
                Html = mark.Transform(string.IsNullOrEmpty(DiaryModel.DiaryContent) ? "此处显示Markdown效果" : DiaryModel.DiaryContent),
            };
        }

        /// <summary>
        /// Switching Markdown on also renders the preview immediately. Switching it either way
        /// counts as an edit because it changes how Save encodes the content.
        /// </summary>
        private void MarkdownSwitch_Toggled(object sender, ToggledEventArgs e)
        {
            if (DiaryModel == null)
                return;
            if (markdownSwitch.IsToggled)
            {
                UseMarkdown(true);
                TranslateMarkdown();
            }
            else
            {
                UseMarkdown(false);
            }
            haveEdit = true;
        }

        private void Editor_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (DiaryModel == null)
                return;
            // Keeps the text copy in sync. Diary.DiaryContent holds the encoded bytes and is
            // rebuilt only in Save.
            DiaryModel.DiaryContent = contentEditor.Text;
            haveEdit = true;
            if (DiaryModel.Diary.UseMarkdown)
            {
                // The preview is re-rendered on every text change while Markdown is on.
                TranslateMarkdown();
            }
        }

        /// <summary>
        /// Gets a medium-accuracy fix and posts its longitude and latitude. The reply fills
        /// WeatherEntry, whose handler then records the edit. Exceptions map to codes 1–3 for the
        /// alert below. A null location is thrown so that it lands in code 3. The early return
        /// still runs the outer finally, which hides the loading popup.
        /// </summary>
        private async void GetWeatherButton_Click(object sender, EventArgs e)
        {
            await PopupHelper.ShowLoading(this, true);
            try
            {
                Location location;
                int code = 0;
                try
                {
                    GeolocationRequest request = new GeolocationRequest(GeolocationAccuracy.Medium);
                    location = await Geolocation.GetLocationAsync(request);

                    if (location != null)
                    {
                        // A null reply becomes an empty string, so the entry never receives null.
                        WeatherEntry.Text = await WebApiHelper.PostData("Diary", "GetWeather", "{\"lng\":\"" + location.Longitude + "\", \"lat\":\"" + location.Latitude + "\"}", true) ?? "";
                        return;
                    }
                    throw new Exception();
                }
                catch (FeatureNotSupportedException)
                {
                    code = 1;
                }
                catch (PermissionException)
                {
                    code = 2;
                }
                catch
                {
                    code = 3;
                }
                switch (code)
                {
                    case 1:
                        await DisplayAlert("获取失败", "不支持获取位置。", "关闭");
                        break;
                    case 2:
                        await DisplayAlert("获取失败", "未获得定位权限。", "关闭");
                        break;
                    case 3:
                        await DisplayAlert("获取失败", "获取失败。", "关闭");
                        break;
                }
            }
            finally
            {
                await PopupHelper.ShowLoading(this, false);
            }
        }

        /// <summary>
        /// Follows the same flow as the weather button. The difference is that a null location
        /// shows its alert directly and leaves code at 0, so the switch adds no second alert. Here
        /// code 3 is reported as a server connection error.
        /// </summary>
        private async void GetLocationButton_Click(object sender, EventArgs e)
        {
            await PopupHelper.ShowLoading(this, true);
            try
            {
                Location location;
                int code = 0;
                try
                {
                    GeolocationRequest request = new GeolocationRequest(GeolocationAccuracy.Medium);
                    location = await Geolocation.GetLocationAsync(request);

                    if (location != null)
                    {
                        LocationEntry.Text = await WebApiHelper.PostData("Diary", "GetLocation", "{\"lng\":\"" + location.Longitude + "\", \"lat\":\"" + location.Latitude + "\"}", true) ?? "";
                        return;
                    }
                    await DisplayAlert("获取失败", "获取失败。", "关闭");
                }
                catch (FeatureNotSupportedException)
                {
                    code = 1;
                }
                catch (PermissionException)
                {
                    code = 2;
                }
                catch
                {
                    code = 3;
                }
                switch (code)
                {
                    case 1:
                        await DisplayAlert("获取失败", "不支持获取位置。", "关闭");
                        break;
                    case 2:
                        await DisplayAlert("获取失败", "未获得定位权限。", "关闭");
                        break;
                    case 3:
                        await DisplayAlert("获取失败", "服务器连接错误。", "关闭");
                        break;
                }
            }
            finally
            {
                await PopupHelper.ShowLoading(this, false);
            }
        }

        /// <summary>
        /// After a successful save, the page is closed. If the page beneath it in the modal stack
        /// is a ViewPage, that page is popped too. It is captured before the first pop because
        /// popping changes the stack.
        /// </summary>
        private async void SaveButton_Click(object sender, EventArgs e)
        {
            if (!await Save())
            {
                return;
            }
            if (DiariesPage.Current != null)
            {
                DiariesPage.Current.NeedRefresh = true;
            }

            bool preBack = false;
            var modalStack = Navigation.ModalStack;
            Page prePage = null;
            // At least two modal pages are needed for index Count - 2 to exist.
            if (modalStack.Count >= 2)
            {
                preBack = true;
                prePage = modalStack[modalStack.Count - 2];
            }
            await Navigation.PopModalAsync();

            if (preBack && prePage.GetType() == typeof(ViewPage))
            {
                await prePage.Navigation.PopModalAsync();
            }
        }

        /// <summary>
        /// Content is encoded the reverse way from GetDiary: Markdown text becomes UTF-16 bytes,
        /// and other text goes to the Txt2BinaryRtf service, whose base64 reply is decoded to
        /// bytes. Any exception, including a non-numeric reply, shows an alert and returns false.
        /// The loading popup is always hidden in the finally.
        /// </summary>
        private async Task<bool> Save()
        {
            await PopupHelper.ShowLoading(this, true, "正在保存");
            bool succeed = false;
            try
            {
                DiaryModel.Diary.LastEditTime = DateTime.Now;
                // Null text fields are replaced with empty strings before the Diary is serialized.
                if (DiaryModel.Diary.Location == null)
                    DiaryModel.Diary.Location = "";
                if (DiaryModel.Diary.Weather == null)
                    DiaryModel.Diary.Weather = "";
                if (DiaryModel.Diary.Title == null)
                    DiaryModel.Diary.Title = "";
                if (DiaryModel.Diary.Feelings == null)
                    DiaryModel.Diary.Feelings = "";

                if (DiaryModel.Diary.UseMarkdown)
                {
                    DiaryModel.Diary.DiaryContent = Encoding.Unicode.GetBytes(DiaryModel.DiaryContent);
                }
                else
                {
                    string[] postData = new string[1] { DiaryModel.DiaryContent };
                    string str = await WebApiHelper.PostData2("Rtf", "Txt2BinaryRtf", JsonConvert.SerializeObject(postData));
                    string back = JsonConvert.DeserializeObject<string[]>(str)[0];
                    DiaryModel.Diary.DiaryContent = Convert.FromBase64String(back);
                }

                // The server replies with the entry's ID, and -1 signals failure.
                int id = Convert.ToInt32(await WebApiHelper.PostData("Diary", "AddOrEditDiary", JsonConvert.SerializeObject(DiaryModel.Diary) ?? "", true));

                if (id == -1)
                {
                    throw new Exception();
                }

                // Storing the returned ID means a new entry (ID 0) is updated rather than added
                // again on the next save.
                DiaryModel.Diary.ID = id;
                haveEdit = false;

                await PopupHelper.ShowNotifyPopupFinish(this);
                succeed = true;

            }
            catch
            {
                await DisplayAlert("保存失败", "保存失败", "关闭");
                succeed = false;
            }
            finally
            {
                await PopupHelper.ShowLoading(this, false);
            }

            return succeed;
        }

        /// <summary>
        /// Like the weather, location and feeling handlers below, this copies its control's text
        /// into the matching Diary field and marks the entry edited.
        /// </summary>
        private void TitleEntry_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (DiaryModel == null)
                return;
            DiaryModel.Diary.Title = titleEntry.Text;
            haveEdit = true;
        }

        private void WeatherEntry_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (DiaryModel == null)
                return;
            DiaryModel.Diary.Weather = WeatherEntry.Text;
            haveEdit = true;
        }

        private void LocationEntry_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (DiaryModel == null)
                return;
            DiaryModel.Diary.Location = LocationEntry.Text;
            haveEdit = true;
        }

        private void FeelingEntry_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (DiaryModel == null)
                return;
            DiaryModel.Diary.Feelings = FeelingEntry.Text;
            haveEdit = true;
        }

        /// <summary>
        /// The guards run in order. The first consumes the single event raised by a programmatic
        /// reset. The second ignores events during the initial load. Then unsaved edits may be
        /// saved, and a failed save aborts the change. Dates are compared as yyMMdd strings, so a
        /// change only in time of day is ignored.
        /// </summary>
        private async void DatePicker_DateSelected(object sender, DateChangedEventArgs e)
        {
            if (datePickerBack)
            {
                datePickerBack = false;
                return;
            }

            if (!loadFinish)
            {
                return;
            }

            if (haveEdit && await DisplayAlert("未保存", "检测到日记已修改但未保存，是否保存？", "保存", "不保存"))
            {
                if (!await Save())
                {
                    return;
                }
            }

            if (e.OldDate.ToString("yyMMdd") == e.NewDate.ToString("yyMMdd"))
            {
                return;
            }

            // A date after now or before the fixed lower bound is rejected, and the picker is
            // reset with datePickerBack set so the reset is not handled as a new choice.
            if (datePicker.Date > DateTime.Now || datePicker.Date < DateTime.Parse("2010/1/1"))
            {
                await DisplayAlert("日期范围错误", "日期范围为" + DateTime.Parse("2010/1/1").ToString("d") + " - " + DateTime.Now.ToString("d") + "（今天）。", "关闭");
                datePickerBack = true;
                datePicker.Date = e.OldDate;
                return;
            }

            try
            {
                // On failure the picker is reset to the old date so it matches the model that is
                // still loaded.
                await GetDiary(int.Parse(datePicker.Date.ToString("yyMMdd")));
                LoadDiary();
            }
            catch
            {
                await DisplayAlert("加载错误", "服务器连接错误", "关闭");
                datePickerBack = true;
                datePicker.Date = e.OldDate;
            }
        }
    }
}
