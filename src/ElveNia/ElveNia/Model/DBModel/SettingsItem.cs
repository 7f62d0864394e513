/*
 * Key/value setting row; Key is its primary key for Find and InsertOrReplace.
 */
using SQLite;

namespace ElveNia.Model
{
    class SettingItem:ISQLiteItem
    {

        [PrimaryKey]
        public string Key { get; set; }

        public string Value { get; set; }

    }
}
