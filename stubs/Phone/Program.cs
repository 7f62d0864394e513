// The start: dotnet run --project stubs/Phone. With ELVENIA_API unset it first starts the diary API stand-in in-process.
using System;
using ElveNia.DiaryApi;

namespace Phone
{
    static class Program
    {
        static void Main()
        {
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ELVENIA_API")))
            {
                var url = DiaryApiServer.Start();
                Environment.SetEnvironmentVariable("ELVENIA_API", url);
                if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ELVENIA_RTF_API")))
                {
                    Environment.SetEnvironmentVariable("ELVENIA_RTF_API", url);
                }
            }
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
            var phone = new Phone();
            while (true)
            {
                Console.Write(phone.Screen());
                Console.Write("> ");
                var line = Console.ReadLine();
                if (line == null || line.Trim() == "quit")
                {
                    break;
                }
                if (Console.IsInputRedirected)
                {
                    Console.WriteLine(line);
                }
                if (line.Trim() != "")
                {
                    var message = phone.Do(line);
                    if (message != null)
                    {
                        Console.WriteLine(message);
                    }
                }
            }
            Environment.Exit(0);
        }
    }
}
