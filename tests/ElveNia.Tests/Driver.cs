using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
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

        /// <summary>The way to the diary API and to the RTF service; either can be taken down.</summary>
        public static Relay Api, Rtf;

        [ModuleInitializer]
        internal static void Setup()
        {
            // On Linux, .NET takes LocalApplicationData from XDG_DATA_HOME, so Start's deletes
            // stay inside this temporary folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("elvenia").FullName);
            Console.SetOut(TextWriter.Synchronized(Log));
            var port = new Uri(DiaryApiServer.Start()).Port;
            // Both relays lead to the same server, but each can be taken down alone.
            Api = new Relay(port);
            Rtf = new Relay(port);
            Environment.SetEnvironmentVariable("ELVENIA_API", Api.Url);
            Environment.SetEnvironmentVariable("ELVENIA_RTF_API", Rtf.Url);
        }

        /// <summary>A new start of the app; without keepSettings, as newly installed.</summary>
        public static Phone.Phone Start(bool keepSettings = false)
        {
            if (!keepSettings)
            {
                // Only top-level files are deleted; subfolders survive.
                foreach (var file in Directory.GetFiles(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)))
                {
                    File.Delete(file);
                }
            }
            return new Phone.Phone();
        }

        /// <summary>Starts the app and logs in with the test account.</summary>
        public static Phone.Phone LogInTestUser()
        {
            var phone = Start();
            phone.Tap("Button 登录");
            phone.Tap("Button 使用测试账号");
            phone.Tap("Button 登录");
            return phone;
        }

        /// <summary>Starts the app, signs a new account up and logs it in.</summary>
        public static Phone.Phone SignUpAndLogIn(string account, string password = "secret1")
        {
            var phone = Start();
            phone.Tap("Button 注册");
            phone.Type("AccountEntry", account);
            phone.Tap("Button 发送");
            phone.Type("codeEntry", Code(account));
            phone.Type("PasswordEntry", password);
            phone.Type("PasswordAgain", password);
            phone.Tap("Button 注册");
            phone.Tap("Button 登录");
            phone.Shows("tabs:");
            return phone;
        }

        /// <summary>The number of the first screen line that holds the text.</summary>
        public static int N(this Phone.Phone phone, string text)
        {
            // Screen lines start with "[n]", and the first line containing the text wins. Example:
            // "[2] DatePicker datePicker: …" gives 2.
            var line = phone.Screen().Split('\n').FirstOrDefault(l => l.StartsWith("[") && l.Contains(text))
                ?? throw new Xunit.Sdk.XunitException("no \"" + text + "\" on screen:\n" + phone.Screen());
            return int.Parse(line.Substring(1, line.IndexOf(']') - 1));
        }

        public static void Tap(this Phone.Phone phone, string text)
        {
            var message = phone.Do("tap " + phone.N(text));
            // Do returns null on success, otherwise an error message.
            Assert.True(message == null, message + "\n" + phone.Screen());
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
            // Escape keeps the dots in an email from matching any character. Last throws if no
            // code was ever sent to the address.
            return Regex.Matches(Log.ToString(), Regex.Escape(address) + ": (\\d{6})").Last().Groups[1].Value;
        }

        /// <summary>A code that is not the one the server stand-in last sent to the address.</summary>
        public static string WrongCode(string address)
        {
            // Any six digits other than the real code.
            return Code(address) == "000000" ? "000001" : "000000";
        }

        public static string ServerLog => Log.ToString();

        public static string NewPhoneNumber()
        {
            // Gives 11 digits starting with 13; Next's upper bound is exclusive, so the tail is
            // 100000000 to 999999998.
            return "13" + Random.Shared.Next(100000000, 999999999);
        }

        public static string NewEmail()
        {
            return "u" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@sample.example";
        }
    }

    /// <summary>A loopback relay to the server stand-in; while down, it drops every connection.</summary>
    class Relay
    {
        /// <summary>
        /// Port 0 lets the system pick a free port; Url reads it back.
        /// </summary>
        readonly TcpListener _Listener = new TcpListener(IPAddress.Loopback, 0);
        readonly List<TcpClient> _Open = new List<TcpClient>();
        bool _Down;

        public Relay(int port)
        {
            _Listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    var client = await _Listener.AcceptTcpClientAsync();
                    if (_Down)
                    {
                        // While down, a new connection is closed at once, so the app sees the
                        // server as unreachable.
                        client.Close();
                        continue;
                    }
                    var server = new TcpClient();
                    await server.ConnectAsync(IPAddress.Loopback, port);
                    lock (_Open)
                    {
                        _Open.AddRange(new[] { client, server });
                    }
                    // Two copies, one per direction; closing either client ends them.
                    _ = client.GetStream().CopyToAsync(server.GetStream());
                    _ = server.GetStream().CopyToAsync(client.GetStream());
                }
            });
        }

        public string Url => "http://127.0.0.1:" + ((IPEndPoint)_Listener.LocalEndpoint).Port + "/";

        public bool Down
        {
            set
            {
                _Down = value;
                lock (_Open)
                {
                    // Setting Down either way also cuts every connection already open.
                    _Open.ForEach(c => c.Close());
                    _Open.Clear();
                }
            }
        }
    }
}
