/*
 * Shows the logged-in user's diaries as a paged list, fetched from a web API with a yyMMdd integer
 * date as the cursor. The first appearance, pull-to-refresh and scrolling to the last item all
 * load through GetMoreDiary. It posts a request, turns each entry's bytes into display text and
 * appends the models to the shared list. Markdown entries are decoded locally as UTF-16. The other
 * entries are base64-encoded, sent in one batch to a second endpoint, and the returned texts are
 * placed back by index. Refresh resets the cursor and the list before loading again, and
 * TimeConverter formats the integer date for display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using MineNor;
using MineNor.Helpers;
using ElveNia.Model;
using ElveNia.Helpers;

using Xamarin.Essentials;
using Rg.Plugins.Popup.Extensions;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElveNia.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DiariesPage : ContentPage
    {
        /// <summary>
        /// isBusy stops loads from overlapping, haveBusyWait records a load requested during one so
        /// it runs once afterwards, and haveTapped stops repeated taps from opening several view
        /// pages.
        /// </summary>
        bool isBusy = false;
        bool haveBusyWait = false;
        bool haveTapped = false;

        List<DiaryModel> _DiaryModels;
        public bool NeedRefresh { get; set; } = false;


        /// <summary>
        /// Backed by the visibility of BottomTip, so the "more items" flag and the footer indicator
        /// are the same state.
        /// </summary>
        bool _HasMoreSqlItems { get => BottomTip.IsVisible; set => BottomTip.IsVisible = value; }


        public static DiariesPage Current { get; set; }

        /// <summary>
        /// Sent as startTime; after each page it becomes the last returned entry's Time minus one,
        /// e.g. 240315 becomes 240314 for the next request.
        /// </summary>
        int timeIndex = int.Parse(DateTime.Now.ToString("yyMMdd"));
        int pageSize = 10;

        public DiariesPage()
        {
            InitializeComponent();
            // Exposes the most recently constructed instance statically.
            Current = this;
        }



        protected async override void OnAppearing()
        {
            base.OnAppearing();

            // NeedRefresh takes priority; otherwise only the first appearance (list still null)
            // creates the list and loads a page, and later appearances do nothing.
            if (NeedRefresh)
            {
                NeedRefresh = false;
                await Refresh();
            }
            else if (_DiaryModels == null)
            {
                _DiaryModels = new List<DiaryModel>();
                await GetMoreDiary();
            }
        }


        public async Task Refresh()
        {
            await PopupHelper.ShowLoading(this, true, "正在刷新");
            try
            {
                timeIndex = int.Parse(DateTime.Now.ToString("yyMMdd"));
                _DiaryModels = new List<DiaryModel>();
                _HasMoreSqlItems = true;
                await GetMoreDiary();
            }
            catch(Exception exc)
            {
                await PopupHelper.ShowError(this, exc, "刷新错误");
            }
            finally
            {
                await PopupHelper.ShowLoading(this, false);
            }
               
        }


        async Task GetMoreDiary()
        {
            // A call made during a load is not dropped; it is flagged here and re-run from the
            // finally block.
            if (isBusy)
            {
                haveBusyWait = true;
                return;
            }

            isBusy = true;
            try
            {
                var diaries = JsonConvert.DeserializeObject<List<Diary>>(await WebApiHelper.PostData("Diary", "GetDiaries", "{\"userID\":"
                + UserInfoHelper.LogInUser.ID + ", \"startTime\":" + timeIndex + ", \"count\":" + pageSize +"}", true));

                // A null result falls into the catch below and is reported as a network error.
                if (diaries == null)
                {
                    throw new Exception();
                }

                // A page shorter than pageSize (10) means the data is exhausted, which hides the
                // footer and stops scroll-triggered loading.
                if (diaries.Count() < pageSize)
                {
                    _HasMoreSqlItems = false;
                }
                if (diaries.Count() > 0)
                {
                    timeIndex = diaries[diaries.Count - 1].Time - 1;
                }

                var diaryModels = new List<DiaryModel>();

                var diaryRtfs = new List<string>();

                var rtfIndex = new List<int>();

                for (int i = 0; i < diaries.Count; i++)
                {
                    if (string.IsNullOrEmpty(diaries[i].Title))
                        diaries[i].Title = "无标题";

                    if (diaries[i].UseMarkdown == true)
                    {

                        diaryModels.Add(new DiaryModel
                        {
                            ID = diaries[i].ID,
                            Time = diaries[i].Time,
                            Title = diaries[i].Title,
                            DiaryContent = Encoding.Unicode.GetString(diaries[i].DiaryContent),
                            Diary = diaries[i],
                        });
                    }
                    else
                    {
                        // rtfIndex maps each converted text back to its model: if entries 1 and 4
                        // are not markdown, contents[0] fills model 1 and contents[1] fills model
                        // 4.
                        rtfIndex.Add(i);
                        diaryRtfs.Add(Convert.ToBase64String(diaries[i].DiaryContent));
                        diaryModels.Add(new DiaryModel
                        {
                            ID = diaries[i].ID,
                            Time = diaries[i].Time,
                            Title = diaries[i].Title,
                            DiaryContent = "",
                            Diary =diaries[i],
                        });
                    }
                }

                if (rtfIndex.Count > 0)
                {
                    // All non-markdown contents are converted in a single request, in the same
                    // order as diaryRtfs.
                    string[] contents = JsonConvert.DeserializeObject<string[]>(await WebApiHelper.PostData2("Rtf", "BinaryRtf2Txt", JsonConvert.SerializeObject(diaryRtfs.ToArray())));

                    for (int i = 0; i < contents.Length; i++)
                    {
                        diaryModels[rtfIndex[i]].DiaryContent = contents[i];
                    }
                }

                foreach (var c in diaryModels)
                {
                    _DiaryModels.Add(c);
                }

                // The same List instance is reassigned, so ItemsSource is cleared first to make
                // the ListView rebind and show the appended items.
                ListView.ItemsSource = null;
                ListView.ItemsSource = _DiaryModels;
            }
            catch
            {
                await DisplayAlert("错误", "网络连接错误", "关闭");
            }
            finally
            {
                // Cleared in finally so that a failed load does not lock the page; a pending
                // request then runs exactly once.
                isBusy = false;
                if (haveBusyWait == true)
                {
                    haveBusyWait = false;
                    await GetMoreDiary();
                }
            }
        }



        //Page events

        async void Button_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushModalAsync(new WritePage());
        }


        async void ListView_ItemTapped(object sender, ItemTappedEventArgs e)
        {

            if (haveTapped == true)
            {
                return;
            }
            haveTapped = true;
            try
            {
                // The tapped DiaryModel becomes the view page's binding context.
                await Navigation.PushModalAsync(new ViewPage
                {
                    BindingContext = e.Item
                });
            }
            finally
            {
                haveTapped = false;
            }
        }





        async void ListView_ItemAppearing(object sender, ItemVisibilityEventArgs e)
        {
            var list = ListView.ItemsSource as IList<DiaryModel>;

            // Only the last item in the list coming into view triggers the next page, and only
            // while more items are expected.
            if (_HasMoreSqlItems && e.Item == list[list.Count() - 1])
            {
                await GetMoreDiary();
            }
        }

        async void ListView_Refreshing(object sender, EventArgs e)
        {
            await Refresh();
            // Stops the pull-to-refresh spinner once reloading has finished, whether it succeeded
            // or not.
            ListView.IsRefreshing = false;
        }

    }


    class TimeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Reads the integer as yyMMdd; e.g. 240315 gives "24/03/15" followed by the
            // abbreviated day name in the current culture.
            DateTime date = DateTime.ParseExact(((int)value).ToString(), "yyMMdd", CultureInfo.InvariantCulture);

            return date.ToString("yy/MM/dd  ddd");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The converter is one-way; converting back is not supported.
            throw new NotSupportedException();
        }
    }

}
