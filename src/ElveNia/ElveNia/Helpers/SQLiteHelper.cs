/*
 * Opens a SQLite connection to the database file mapped for item type T on first request, creates
 * T's table at that time, and closes the connection on Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SQLite;
using ElveNia.Model;

namespace ElveNia.Helpers
{
    class SQLiteHelper<T> : IDisposable where T : ISQLiteItem
    {
        private SQLiteConnection _SQLiteConnection;


        /// <summary>
        /// Maps item types to database files; only SettingItem is listed, so any other T throws
        /// KeyNotFoundException on first connection.
        /// </summary>
        private Dictionary<Type, string> _SqlDictionary { get; } = new Dictionary<Type, string>()
        {
            {typeof(SettingItem),Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"初心日记.diary") }
        };

        public SQLite.SQLiteConnection GetSQLiteConnection()
        {
            if (_SQLiteConnection == null)
            {
                _SQLiteConnection = new SQLite.SQLiteConnection(new SQLiteConnectionString(_SqlDictionary[typeof(T)], true, EnAndDeHelper.DefaultKey));
                _SQLiteConnection.CreateTable<T>();
            }
            return _SQLiteConnection;
        }

        public void Dispose()
        {
            _SQLiteConnection.Dispose();
        }
    }
}
