/*
 * Holds one diary entry's display data for a list cell: its ID, title, time text and content, plus
 * a linked Diary object.
 */
using Xamarin.Forms;

namespace ElveNia.Model
{
    class DiaryCell
    {
        /// <summary>
        /// ID
        /// </summary>
        public static readonly BindableProperty IDProperty =
            BindableProperty.Create("ID", typeof(int), typeof(DiaryCell), 0);

        public int ID { get; set; }

        /// <summary>
        /// 标题
        /// </summary>
        public static readonly BindableProperty TitleProperty =
            BindableProperty.Create("Title", typeof(string), typeof(DiaryCell), "");

        public string Title { get; set; }

        /// <summary>
        /// 时间
        /// </summary>
        public static readonly BindableProperty TimeProperty =
            BindableProperty.Create("Time", typeof(string), typeof(DiaryCell), "");

        /// <summary>
        /// Time is kept as ready-made text rather than a date, so it is shown as stored.
        /// </summary>
        public string Time { get; set; }

        /// <summary>
        /// 日记内容
        /// </summary>
        public static readonly BindableProperty DiaryContentProperty =
            BindableProperty.Create("DiaryContent", typeof(string), typeof(DiaryCell), "");

        public string DiaryContent { get; set; }

        /// <summary>
        /// The Diary object is kept next to the separate display fields.
        /// </summary>
        public Diary Diary { get; set; }
    }
}
