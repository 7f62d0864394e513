/*
 * Page-level view of a diary entry, with its content as a string alongside the Diary record.
 */
namespace ElveNia.Model
{
    class DiaryModel
    {
        public int ID { get; set; }
        public string Title { get; set; }
        public int Time { get; set; }
        public string DiaryContent { get; set; }

        public Diary Diary { get; set; }
    }
}
