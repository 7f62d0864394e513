/*
 * Stores string settings as key/value rows in the SettingItem SQLite table, opening and disposing
 * a fresh connection on every Set and Get. Account is kept as plain text. Password passes through
 * EnAndDeHelper's AES and is stored as Base64. The profile image is kept outside the database, as
 * a file in local application data.
 */
using System;
using System.IO;
using System.Text;
using ElveNia.Model;

namespace ElveNia.Helpers
{
    static class SettingHelper
    {
        public static void Set(string key, string value)
        {
            // Null is stored as an empty string, so Get cannot tell a null setting from an empty
            // or missing one.
            if (value == null)
            {
                value = "";
            }

            using (var sqlhelper = new SQLiteHelper<SettingItem>())
            {
                SettingItem settingItem = new SettingItem()
                {
                    Key = key,
                    Value = value
                };

                // InsertOrReplace on the Key primary key overwrites any existing row with the same
                // key.
                sqlhelper.GetSQLiteConnection().InsertOrReplace(settingItem);
            }
        }


        public static string Get(string key)
        {
            using (var sqlhelper = new SQLiteHelper<SettingItem>())
            {
                var settingItem = sqlhelper.GetSQLiteConnection().Find<SettingItem>(key);
                if (settingItem == null)
                {
                    // A missing key reads as an empty string, never null.
                    return "";
                }
                else
                {
                    return settingItem.Value;
                }
            }
        }

        public static string Password
        {
            get
            {
                var pwd = Get("Password");
                if (string.IsNullOrEmpty(pwd))
                {
                    return "";
                }
                else
                {
                    var eancodeBytes = Convert.FromBase64String(pwd);
                    var decodeBytes = EnAndDeHelper.Byte2Byte(eancodeBytes, AesOperationWay.Decrypt);
                    var result = Encoding.UTF8.GetString(decodeBytes);
                    // Cuts the decoded text at the first NUL character; text without one is
                    // returned whole.
                    var end = result.IndexOf('\0');
                    return end < 0 ? result : result.Substring(0, end);
                }
            }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    Set("Password", "");
                }
                else
                {
                    // The setter goes UTF-8, encrypt, Base64, and the getter reverses this:
                    // Base64, decrypt, UTF-8.
                    var inputBytes = Encoding.UTF8.GetBytes(value);
                    var encodeBytes = EnAndDeHelper.Byte2Byte(inputBytes, AesOperationWay.Encrypt);
                    var result = Convert.ToBase64String(encodeBytes);
                    Set("Password", result);
                }
            }
        }

        public static string Account
        {
            get
            {
                return Get("Account");
            }
            set
            {
                Set("Account", value);
            }
        }

        public static string HeadImagePath { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HeadImage.png");

        public static void SetHeadImage(byte[] bytes)
        {
            // The old image is deleted first, so a null or empty array clears the stored image.
            if (File.Exists(HeadImagePath))
            {
                File.Delete(HeadImagePath);
            }

            if (bytes == null || bytes.Length == 0)
            {
                return;
            }

            using (FileStream fileStream = File.Open(HeadImagePath, FileMode.Create, FileAccess.ReadWrite))
            {
                fileStream.Write(bytes, 0, bytes.Length);
            }
        }
    }
}
