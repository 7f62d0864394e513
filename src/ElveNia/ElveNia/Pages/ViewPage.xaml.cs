/*
 * Shows one diary entry taken from the page's BindingContext: it fills the header labels and
 * renders the body as HTML in a web view. Markdown bodies are converted locally, while other
 * bodies are sent as base64 to the "Rtf" web API, which returns HTML. The delete button asks for
 * confirmation, posts the delete, flags the diaries list for refresh and closes this modal page.
 * The edit button opens WritePage on the same model, asking first for confirmation when the entry
 * is not Markdown.
 */
using System;
using System.Text;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Newtonsoft.Json;
using MineNor.Helpers;
using ElveNia.Helpers;
using ElveNia.Model;
using Xamarin.Essentials;
using System.Globalization;
using Rg.Plugins.Popup.Services;

namespace ElveNia.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ViewPage : ContentPage
    {
        /// <summary>
        /// Null until the first OnAppearing assigns it; after that it doubles as a "content already
        /// loaded" flag.
        /// </summary>
        DiaryModel DiaryModel { get; set; }
        public ViewPage()
        {
            InitializeComponent();
        }


        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // Later appearances, such as when a modal pushed from here closes, keep the content
            // already shown instead of reloading.
            if (DiaryModel != null)
            {
                return;
            }
            await PopupHelper.ShowLoading(this, true);
            try
            {
                DiaryModel = BindingContext as DiaryModel;
                // Time's string form must be exactly six digits; anything else throws
                // FormatException and is reported by the catch below.
                DateLabel.Text = DateTime.ParseExact(DiaryModel.Diary.Time.ToString(), "yyMMdd", CultureInfo.InvariantCulture).ToString("yy/MM/dd  ddd");
                titleLabel.Text = DiaryModel.Diary.Title ?? "";
                WeatherLabel.Text = DiaryModel.Diary.Weather ?? "";
                LocationLabel.Text = DiaryModel.Diary.Location ?? "";
                FeelingLabel.Text = DiaryModel.Diary.Feelings ?? "";
                string html;
                if (DiaryModel.Diary.UseMarkdown)
                {
                    var markdown = new HeyRed.MarkdownSharp.Markdown();
                    // The stored bytes are decoded as UTF-16 (Encoding.Unicode) before the
                    // Markdown conversion.
                    html = markdown.Transform(Encoding.Unicode.GetString(DiaryModel.Diary.DiaryContent));
                }
                else
                {
                    // The request body is a JSON array holding one base64 string, and the reply is
                    // read as a JSON string array whose first element is the HTML.
                    string[] postData = new string[] { Convert.ToBase64String(DiaryModel.Diary.DiaryContent) };
                    html = JsonConvert.DeserializeObject<String[]>(await WebApiHelper.PostData2("Rtf", "BinaryRtf2Html", JsonConvert.SerializeObject(postData)))[0];
                }
               webView.Source = new HtmlWebViewSource { Html = html };
            }
            catch(Exception ex)
            {
                await PopupHelper.ShowError(this, ex, "浏览日记错误");
            }
            finally
            {
                await PopupHelper.ShowLoading(this, false);
            }
        }

        private async void DeleteButton_Click(object sender, EventArgs e)
        {
            try
            {
                if (await DisplayAlert("确认删除", "确认删除该日记吗？该操作不可恢复！", "确认", "点错了"))
                {
                    await PopupHelper.ShowLoading(this, true);
                    try
                    {
                        // A failed delete only shows an alert; the code below still runs, so the
                        // page closes either way.
                        await WebApiHelper.PostData("Diary", "DeleteDiary", DiaryModel.Diary.ID.ToString(), true);
                    }
                    catch
                    {
                        await DisplayAlert("删除失败", "服务器连接错误。", "关闭");
                    }
                    finally
                    {
                        await PopupHelper.ShowLoading(this, false);
                    }
                    if (DiariesPage.Current != null)
                    {
                        DiariesPage.Current.NeedRefresh = true;
                    }
                    await Navigation.PopModalAsync();
                }
            }
            catch (Exception ex)
            {
                await PopupHelper.ShowError(this, ex, "删除日记错误");
            }
        }

        private async void EditButton_Click(object sender, EventArgs e)
        {
            if (!DiaryModel.Diary.UseMarkdown)
            {
                if (!await DisplayAlert("提示", "安卓端暂不支持富文本编辑，如果保存会以纯文本形式覆盖云端。确认编辑？", "确认", "取消"))
                {
                    return;
                }
            }
            // WritePage receives the same DiaryModel instance this page displays.
            await Navigation.PushModalAsync(new WritePage()
            {
                BindingContext = DiaryModel
            });
        }
    }

}
