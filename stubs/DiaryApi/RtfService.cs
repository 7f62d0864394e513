// Stand-in of the RTF service (Rtf/Txt2BinaryRtf, BinaryRtf2Txt, BinaryRtf2Html), for running the
// app here; not the real server. RTF to HTML is RtfPipe's; text to RTF and back is this file's.
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace ElveNia.DiaryApi
{
    static class RtfService
    {
        // Destinations whose text is not the document's (ignorable ones, {\*\...}, are skipped too).
        static readonly HashSet<string> Hidden = new HashSet<string>
        {
            "fonttbl", "colortbl", "stylesheet", "info", "pict", "object", "header", "headerl", "headerr", "headerf",
            "footer", "footerl", "footerr", "footerf"
        };

        public static IResult Handle(string route, string body)
        {
            Func<string, string> convert = route switch
            {
                "rtf/txt2binaryrtf" => text => Convert.ToBase64String(Encoding.ASCII.GetBytes(ToRtf(text))),
                "rtf/binaryrtf2txt" => rtf => ToText(Encoding.Latin1.GetString(Convert.FromBase64String(rtf))),
                "rtf/binaryrtf2html" => rtf => RtfPipe.Rtf.ToHtml(new RtfPipe.RtfSource(new StringReader(Encoding.Latin1.GetString(Convert.FromBase64String(rtf))))),
                _ => null
            };
            if (convert == null)
            {
                return Results.NotFound();
            }
            var items = JsonConvert.DeserializeObject<string[]>(body) ?? Array.Empty<string>();
            return Results.Text(JsonConvert.SerializeObject(items.Select(convert)), "application/json; charset=utf-8");
        }

        // Every UTF-16 unit outside printable ASCII (\r and controls too) goes as \uN? so the text comes back exactly.
        public static string ToRtf(string text)
        {
            var rtf = new StringBuilder(@"{\rtf1\ansi\deff0{\fonttbl{\f0 Arial;}}\uc1 ");
            foreach (char c in text ?? "")
            {
                rtf.Append(c switch
                {
                    '\n' => "\\par ",
                    '\t' => "\\tab ",
                    '\\' or '{' or '}' => "\\" + c,
                    >= ' ' and < '\x7f' => c.ToString(),
                    _ => "\\u" + (short)c + "?"
                });
            }
            return rtf.Append('}').ToString();
        }

        // One token: a control word with its number and delimiting space, \'hh, a control symbol, or one character.
        static readonly Regex Token = new Regex(@"\G(?:\\([a-zA-Z]+)(-?\d+)? ?|\\'([0-9a-fA-F]{2})|\\(.)|.)", RegexOptions.Singleline);

        public static string ToText(string rtf)
        {
            var text = new StringBuilder();
            var bytes = new List<byte>();
            var groups = new Stack<(bool, int)>();
            var code = CodePagesEncodingProvider.Instance.GetEncoding(1252);
            bool hidden = false;
            int uc = 1, fallback = 0;
            void Flush()
            {
                if (bytes.Count > 0)
                {
                    text.Append(code.GetString(bytes.ToArray()));
                    bytes.Clear();
                }
            }
            void Put(char c)
            {
                Flush();
                if (fallback-- <= 0 && !hidden)
                {
                    text.Append(c);
                }
            }
            for (int i = 0; i < rtf.Length;)
            {
                var m = Token.Match(rtf, i);
                i += m.Length;
                int.TryParse(m.Groups[2].Value, out int n);
                char s = m.Groups[4].Success ? m.Groups[4].Value[0] : '\0';
                if (m.Groups[3].Success)
                {
                    if (fallback-- <= 0 && !hidden)
                    {
                        bytes.Add(Convert.ToByte(m.Groups[3].Value, 16));
                    }
                }
                else if (s == '*')
                {
                    hidden = true;
                }
                else if (s != '\0')
                {
                    if ("\\{}~_\r\n".Contains(s))
                    {
                        Put(s == '~' ? '\u00a0' : s == '_' ? '\u2011' : s == '\r' || s == '\n' ? '\n' : s);
                    }
                }
                else if (m.Groups[1].Success)
                {
                    fallback = 0;
                    switch (m.Groups[1].Value)
                    {
                        case "par":
                        case "line":
                            Put('\n');
                            break;
                        case "tab":
                            Put('\t');
                            break;
                        case "u":
                            Put((char)(short)n);
                            fallback = uc;
                            break;
                        case "uc":
                            uc = n;
                            break;
                        case "ansicpg":
                            Flush();
                            code = CodePagesEncodingProvider.Instance.GetEncoding(n) ?? code;
                            break;
                        case "bin":
                            i += n;
                            break;
                        default:
                            hidden |= Hidden.Contains(m.Groups[1].Value);
                            break;
                    }
                }
                else if (m.Value == "{" || m.Value == "}")
                {
                    Flush();
                    fallback = 0;
                    if (m.Value == "{")
                    {
                        groups.Push((hidden, uc));
                    }
                    else if (groups.Count > 0)
                    {
                        (hidden, uc) = groups.Pop();
                    }
                }
                else if (m.Value != "\r" && m.Value != "\n")
                {
                    Put(m.Value[0]);
                }
            }
            Flush();
            return text.ToString();
        }
    }
}
