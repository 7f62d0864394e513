/*
 * Data model for a diary entry owned by a user, holding its title, content as raw bytes, weather,
 * location, feelings text and a Markdown flag.
 */
using SQLite;
using System;

namespace ElveNia.Model
{
    public class Diary
    {
        public int ID { get; set; }

        public int UserID { get; set; }

        public string Title { get; set; }

        /// <summary>
        /// 最后编辑时间
        /// </summary>
        public DateTime LastEditTime { get; set; }

        public int Time { get; set; }

        public byte[] DiaryContent { get; set; }

        public string Weather { get; set; }

        public string Location { get; set; }

        public string Feelings { get; set; }

        public bool UseMarkdown { get; set; }
    }
}
