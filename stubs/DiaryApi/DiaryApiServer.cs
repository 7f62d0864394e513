// Stand-in of the diary web API and of the RTF service (shared/diary-api.md), for running the app
// here; not the real server. Data lives in memory; the mail and SMS codes go to the log.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using ElveNia.Helpers;
using ElveNia.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElveNia.DiaryApi
{
    public static class DiaryApiServer
    {
        /// <summary>Starts a server on a free loopback port; answers its base address ("http://127.0.0.1:N/").</summary>
        public static string Start()
        {
            var app = Create(Array.Empty<string>(), "http://127.0.0.1:0");
            app.StartAsync().GetAwaiter().GetResult();
            return app.Urls.First().TrimEnd('/') + "/";
        }

        internal static WebApplication Create(string[] args, string url)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            if (url != null || builder.Configuration["urls"] == null)
            {
                builder.WebHost.UseUrls(url ?? "http://127.0.0.1:5088");
            }
            var app = builder.Build();
            var service = new DiaryService();
            app.MapPost("/{controller}/{action}", async (HttpContext context, string controller, string action) =>
            {
                string body = await new StreamReader(context.Request.Body, Encoding.UTF8).ReadToEndAsync();
                string route = (controller + "/" + action).ToLowerInvariant();
                try
                {
                    return route.StartsWith("rtf/") ? RtfService.Handle(route, body) : service.Handle(route, body, context.Request.Headers["Token"]);
                }
                catch (Exception ex) when (ex is JsonException or FormatException or InvalidCastException or OverflowException)
                {
                    return Results.BadRequest();
                }
            });
            return app;
        }
    }

    static class Program
    {
        static void Main(string[] args)
        {
            var app = DiaryApiServer.Create(args, null);
            app.Start();
            Console.WriteLine("Diary API and RTF stand-in listening on " + string.Join(", ", app.Urls));
            app.WaitForShutdown();
        }
    }

    sealed class DiaryService
    {
        readonly object gate = new object();
        readonly HashSet<string> tokens = new HashSet<string>();
        readonly List<User> users = new List<User>();
        readonly List<Diary> diaries = new List<Diary>();
        readonly List<JToken> reports = new List<JToken>();
        readonly Dictionary<int, int> recommends = new Dictionary<int, int>();
        int nextDiaryId = 1;
        static readonly JsonSerializerSettings TextDates = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };

        public DiaryService()
        {
            users.Add(new User
            {
                ID = 1, Email = "tester@sample.example", Password = "TEST_PASSWORD", PhoneNumber = "12345678900",
                IsActive = true, SignUpTime = DateTime.Now, VipDueTime = DateTime.Now
            });
        }

        public IResult Handle(string route, string body, string token)
        {
            lock (gate)
            {
                if (route == "control/gettoken")
                {
                    string made = Guid.NewGuid().ToString("N");
                    tokens.Add(made);
                    return Results.Text(Sealed(made), "application/json; charset=utf-8");
                }
                if (string.IsNullOrEmpty(token) || !tokens.Contains(token))
                {
                    return Results.StatusCode(401);
                }
                var json = JsonConvert.DeserializeObject<JToken>(body, TextDates) ?? JValue.CreateNull();
                string answer = Answer(route, body, json);
                string type = route is "diary/getweather" or "diary/getlocation" ? "text/plain" : "application/json";
                return answer == null ? Results.NotFound() : Results.Text(answer, type + "; charset=utf-8");
            }
        }

        string Answer(string route, string body, JToken j)
        {
            switch (route)
            {
                case "control/addexception":
                    reports.Add(j);
                    Log($"exception report ({j["Which"]} {j["Version"]}, {j["OperatingSystemVersion"]}, {j["DeviceModel"]}, {j["Time"]}): {j["Detail"]}\n{j["Exception"]}");
                    return "true";
                case "control/sendcaptchaemail":
                case "control/sendcaptchasms":
                    string code = RandomNumberGenerator.GetInt32(1000000).ToString("D6");
                    Log((route.EndsWith("email") ? "mail to " : "SMS to ") + (string)j + ": " + code);
                    return Sealed(code);
                case "user/existusere":
                    return users.Any(u => Same(u.Email, (string)j)) ? "1" : "0";
                case "user/existuserp":
                    return users.Any(u => Same(u.PhoneNumber, (string)j)) ? "1" : "0";
                case "user/adduser":
                    var user = JsonConvert.DeserializeObject<User>(body);
                    if (user == null || users.Any(u => Same(u.Email, user.Email) || Same(u.PhoneNumber, user.PhoneNumber)))
                    {
                        return "false";
                    }
                    user.ID = users.Max(u => u.ID) + 1;
                    users.Add(user);
                    return "true";
                case "user/logine":
                case "user/loginp":
                    string account = route.EndsWith("e") ? (string)j["email"] : (string)j["phoneNumber"];
                    return JsonConvert.SerializeObject(users.FirstOrDefault(u => u.IsActive && u.Password == (string)j["password"]
                        && Same(route.EndsWith("e") ? u.Email : u.PhoneNumber, account)));
                case "user/appendvip":
                    var vip = ById(j);
                    if (vip != null)
                    {
                        vip.VipDueTime = (vip.VipDueTime > DateTime.Now ? vip.VipDueTime : DateTime.Now).AddDays((double)j["days"]);
                    }
                    return JsonConvert.SerializeObject(vip?.VipDueTime ?? DateTime.MinValue);
                case "user/changeusername":
                    return Change(ById(j), u => u.UserName = (string)j["userName"]);
                case "user/changeemail":
                    return Change(ById(j), u => u.Email = (string)j["email"]);
                case "user/changephonenumber":
                    return Change(ById(j), u => u.PhoneNumber = (string)j["phoneNumber"]);
                case "user/changeheadimage":
                    return Change(ById(j), u => u.HeadImage = Convert.FromBase64String((string)j["bytes"]));
                case "user/changepassworde":
                    return Change(users.FirstOrDefault(u => Same(u.Email, (string)j["email"])), u => u.Password = (string)j["newPassword"]);
                case "diary/getdiaries":
                    return JsonConvert.SerializeObject(diaries.Where(d => d.UserID == (int)j["userID"] && d.Time <= (int)j["startTime"])
                        .OrderByDescending(d => d.Time).Take((int)j["count"]));
                case "diary/getdiary":
                    return JsonConvert.SerializeObject(diaries.FirstOrDefault(d => d.UserID == (int)j["userID"] && d.Time == (int)j["time"]) ?? new Diary());
                case "diary/addoreditdiary":
                    return AddOrEdit(JsonConvert.DeserializeObject<Diary>(body)).ToString();
                case "diary/deletediary":
                    return diaries.RemoveAll(d => d.ID == (int)j) > 0 ? "true" : "false";
                case "diary/addrecommendsucceednum":
                    if (!int.TryParse((string)j, out int id) || !users.Any(u => u.ID == id))
                    {
                        return "0";
                    }
                    recommends[id] = recommends.GetValueOrDefault(id) + 1;
                    return recommends[id].ToString();
                case "diary/getweather":
                    return "无天气服务（" + Place(j) + "）";
                case "diary/getlocation":
                    return Place(j);
            }
            return null;
        }

        int AddOrEdit(Diary diary)
        {
            if (diary == null || !users.Any(u => u.ID == diary.UserID))
            {
                return -1;
            }
            int at = diary.ID == 0 ? diaries.FindIndex(d => d.UserID == diary.UserID && d.Time == diary.Time) : diaries.FindIndex(d => d.ID == diary.ID);
            if (at < 0 && diary.ID != 0 || at >= 0 && diaries[at].UserID != diary.UserID)
            {
                return -1;
            }
            diary.ID = at < 0 ? nextDiaryId++ : diaries[at].ID;
            if (at < 0)
            {
                diaries.Add(diary);
            }
            else
            {
                diaries[at] = diary;
            }
            return diary.ID;
        }

        User ById(JToken j) => users.FirstOrDefault(u => u.ID == (int)j["userID"]);

        static string Change(User user, Action<User> change)
        {
            if (user != null)
            {
                change(user);
            }
            return user != null ? "true" : "false";
        }

        static bool Same(string known, string asked) => !string.IsNullOrEmpty(known) && string.Equals(known, asked, StringComparison.OrdinalIgnoreCase);

        // A JSON string of Base64(Encrypt(UTF-8 text)), as the app reads tokens and captcha codes.
        static string Sealed(string text) =>
            "\"" + Convert.ToBase64String(EnAndDeHelper.Byte2Byte(Encoding.UTF8.GetBytes(text), AesOperationWay.Encrypt)) + "\"";

        static string Place(JToken j)
        {
            double lat = Number(j["lat"]), lng = Number(j["lng"]);
            return string.Format(CultureInfo.InvariantCulture, "{0}{1:0.00} {2}{3:0.00}", lat < 0 ? "南纬" : "北纬", Math.Abs(lat), lng < 0 ? "西经" : "东经", Math.Abs(lng));
        }

        static double Number(JToken t) => double.Parse(((string)t).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture);

        static void Log(string line) => Console.Out.WriteLine("[DiaryApi] " + line);
    }
}
