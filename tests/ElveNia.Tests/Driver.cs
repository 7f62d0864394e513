using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using ElveNia.DiaryApi;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElveNia.Tests
{
    /// <summary>Starts the server stand-in once, keeps the app's data in a temporary folder, and drives the phone by what its screen shows.</summary>
    static class Driver
    {
        static readonly StringWriter Log = new StringWriter();

        [ModuleInitializer]
        internal static void Setup()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("elvenia").FullName);
            Console.SetOut(TextWriter.Synchronized(Log));
            var url = DiaryApiServer.Start();
            Environment.SetEnvironmentVariable("ELVENIA_API", url);
            Environment.SetEnvironmentVariable("ELVENIA_RTF_API", url);
        }

        /// <summary>A new start of the app; without keepSettings, as newly installed.</summary>
        public static Phone.Phone Start(bool keepSettings = false)
        {
            if (!keepSettings)
            {
                foreach (var file in Directory.GetFiles(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)))
                {
                    File.Delete(file);
                }
            }
            return new Phone.Phone();
        }

        /// <summary>The number of the first screen line that holds the text.</summary>
        public static int N(this Phone.Phone phone, string text)
        {
            var line = phone.Screen().Split('\n').FirstOrDefault(l => l.StartsWith("[") && l.Contains(text))
                ?? throw new Xunit.Sdk.XunitException("no \"" + text + "\" on screen:\n" + phone.Screen());
            return int.Parse(line.Substring(1, line.IndexOf(']') - 1));
        }

        public static void Tap(this Phone.Phone phone, string text)
        {
            Assert.Null(phone.Do("tap " + phone.N(text)));
        }

        public static void Type(this Phone.Phone phone, string field, string text)
        {
            Assert.Null(phone.Do("type " + phone.N(field) + " " + text));
        }

        public static void Shows(this Phone.Phone phone, params string[] texts)
        {
            var screen = phone.Screen();
            foreach (var text in texts)
            {
                Assert.True(screen.Contains(text), "no \"" + text + "\" on screen:\n" + screen);
            }
        }

        /// <summary>The code the server stand-in last sent to the address.</summary>
        public static string Code(string address)
        {
            return Regex.Matches(Log.ToString(), Regex.Escape(address) + ": (\\d{6})").Last().Groups[1].Value;
        }

        public static string NewEmail()
        {
            return "u" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@sample.example";
        }
    }
}
