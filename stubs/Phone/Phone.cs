// The phone stand-in: the platform part of a phone, on a text screen. It runs the main-thread queue, creates App, prints
// the screen and does one command at a time (see README). The console (Program) and the tests drive the app through it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Stopwatch = System.Diagnostics.Stopwatch;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using ElveNia;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace Phone
{
    /// <summary>The main thread's queue; it counts the async void handlers still running.</summary>
    public class MainThreadContext : SynchronizationContext
    {
        readonly BlockingCollection<Action> _Queue = new BlockingCollection<Action>();
        int _Running;

        public List<Exception> Crashes { get; } = new List<Exception>();

        public bool IsIdle => _Queue.Count == 0 && (_Running == 0 || Alert.Pending.Count > 0);

        /// <summary>
        /// Work goes into this queue and runs only when RunOne takes it, not on the thread pool as
        /// with the base SynchronizationContext.
        /// </summary>
        public override void Post(SendOrPostCallback d, object state)
        {
            _Queue.Add(() => d(state));
        }

        /// <summary>
        /// Returns this same instance, so every copy shares the queue and the running count, while
        /// the base SynchronizationContext returns a new context.
        /// </summary>
        public override SynchronizationContext CreateCopy()
        {
            return this;
        }

        /// <summary>
        /// Counts each started async void handler, which IsIdle reads; the base
        /// SynchronizationContext does nothing here.
        /// </summary>
        public override void OperationStarted()
        {
            Interlocked.Increment(ref _Running);
        }

        public override void OperationCompleted()
        {
            Interlocked.Decrement(ref _Running);
        }

        public bool RunOne(int timeout)
        {
            if (!_Queue.TryTake(out var work, timeout))
            {
                return false;
            }
            try
            {
                work();
            }
            catch (Exception ex)
            {
                Crashes.Add(ex);
            }
            return true;
        }
    }

    public class Phone
    {
        readonly MainThreadContext _Context = new MainThreadContext();
        readonly List<object> _Targets = new List<object>();

        record Row(ListView List, object Item);

        public Phone()
        {
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo("zh-CN");
            CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = new CultureInfo("zh-CN");
            Device.MainThread = _Context;
            ModalNavigation.Instance.Stack.Clear();
            Alert.Pending.Clear();
            PopupNavigation.Instance.PopupStack.Clear();
            SynchronizationContext.SetSynchronizationContext(_Context);
            App = new App();
            WaitIdle();
        }

        public App App { get; }

        /// <summary>Runs the main-thread queue until it is empty and no handler is still running, or one waits on an alert.</summary>
        public void WaitIdle()
        {
            SynchronizationContext.SetSynchronizationContext(_Context);
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < 30000)
            {
                while (_Context.RunOne(0))
                {
                }
                if (!_Context.RunOne(_Context.IsIdle ? 50 : 100) && _Context.IsIdle)
                {
                    return;
                }
            }
        }

        public string Screen()
        {
            var screen = new StringBuilder();
            _Targets.Clear();
            Page page = ModalNavigation.Instance.Stack.LastOrDefault() ?? App.MainPage;
            if (page is TabbedPage tabs)
            {
                screen.AppendLine("tabs: " + string.Join("  ", tabs.Children.Select((p, i) => (p == tabs.CurrentPage ? "*" : "") + (i + 1) + " " + p.Title)));
                page = tabs.CurrentPage;
            }
            page = (page as NavigationPage)?.CurrentPage ?? page;
            screen.AppendLine("== " + page.GetType().Name + " ==");
            Render(page, screen);
            foreach (var popup in PopupNavigation.Instance.PopupStack.ToList())
            {
                screen.AppendLine("popup: " + Texts(popup));
            }
            foreach (var alert in Alert.Pending)
            {
                screen.AppendLine((alert.IsActionSheet ? "sheet: " : "alert: ") + alert.Title + (alert.Message == null ? "" : " | " + alert.Message)
                    + " | " + string.Join(" ", alert.Buttons.Select(b => "[" + b + "]")));
            }
            foreach (var crash in _Context.Crashes)
            {
                screen.AppendLine("crash: " + crash.GetType().Name + ": " + crash.Message);
            }
            return screen.ToString();
        }

        string Number(object target)
        {
            _Targets.Add(target);
            return "[" + _Targets.Count + "] ";
        }

        void Render(Element element, StringBuilder screen)
        {
            if (element == null || (element is VisualElement visual && !visual.IsVisible))
            {
                return;
            }
            switch (element)
            {
                case ListView list:
                    var items = list.Items;
                    int last = Math.Min(items.Count, list.FirstVisibleRow + ListView.VisibleRows);
                    screen.AppendLine(Number(list) + "List " + (items.Count == 0 ? "empty" : "rows " + (list.FirstVisibleRow + 1) + "-" + last + " of " + items.Count));
                    foreach (var item in items.Skip(list.FirstVisibleRow).Take(ListView.VisibleRows))
                    {
                        screen.AppendLine(Number(new Row(list, item)) + "Item " + Texts(list.CellOf(item)));
                    }
                    Render(list.Footer, screen);
                    return;
                case Cell cell when cell.HasTapped:
                    screen.AppendLine(Number(cell) + "Cell " + Texts(cell));
                    return;
                case Label label when !string.IsNullOrEmpty(label.Text):
                    screen.AppendLine("Label " + OneLine(label.Text, 200));
                    break;
                case Button button:
                    screen.AppendLine(Number(button) + "Button " + (button.Text ?? button.Values.GetValueOrDefault("Image")));
                    break;
                case InputView input:
                    var text = input is Entry entry && entry.IsPassword ? new string('*', (input.Text ?? "").Length) : input.Text;
                    screen.AppendLine(Number(input) + input.GetType().Name + " " + input.StyleId + ": \"" + OneLine(text, 200) + "\" (" + input.Placeholder + ")");
                    break;
                case Switch toggle:
                    screen.AppendLine(Number(toggle) + "Switch " + toggle.StyleId + ": " + (toggle.IsToggled ? "on" : "off"));
                    break;
                case DatePicker picker:
                    screen.AppendLine(Number(picker) + "DatePicker " + picker.StyleId + ": " + picker.Date.ToString("yyyy-MM-dd"));
                    break;
                case Image image when image.Source != null:
                    screen.AppendLine("Image " + image.Source);
                    break;
                case WebView web:
                    screen.AppendLine("WebView: " + OneLine((web.Source as HtmlWebViewSource)?.Html, 400));
                    break;
            }
            foreach (var child in element.LogicalChildren)
            {
                Render(child, screen);
            }
        }

        static string Texts(Element element)
        {
            var texts = new List<string>();
            void Collect(Element e)
            {
                if (e == null || (e is VisualElement v && !v.IsVisible))
                {
                    return;
                }
                if (e is Label label && !string.IsNullOrEmpty(label.Text))
                {
                    texts.Add(OneLine(label.Text, 24));
                }
                foreach (var child in e.LogicalChildren)
                {
                    Collect(child);
                }
            }
            Collect(element);
            return string.Join(" | ", texts);
        }

        static string OneLine(string text, int length)
        {
            text = string.Join(" ", (text ?? "").Split('\n', '\r').Where(l => l.Trim() != "")).Trim();
            return text.Length > length ? text.Substring(0, length) + "…" : text;
        }

        /// <summary>Does one command (see README) and waits until idle; answers a message when it can't.</summary>
        public string Do(string line)
        {
            SynchronizationContext.SetSynchronizationContext(_Context);
            Screen();
            var words = line.Trim().Split(' ', 3);
            var alert = Alert.Pending.FirstOrDefault();
            try
            {
                switch (words[0])
                {
                    case "ok":
                    case "yes":
                    case "no":
                    case "pick":
                        if (alert == null)
                        {
                            return "no alert to answer";
                        }
                        alert.Answer(words[0] == "pick" ? line.Trim().Substring(5) : words[0] == "no" ? alert.Buttons.Last() : alert.Buttons[0]);
                        break;
                    default:
                        if (alert != null)
                        {
                            return "answer the alert first (ok, yes, no or pick TEXT)";
                        }
                        Command(words);
                        break;
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is InvalidCastException || ex is IndexOutOfRangeException)
            {
                return "can't do \"" + line.Trim() + "\": " + ex.Message;
            }
            WaitIdle();
            return null;
        }

        void Command(string[] words)
        {
            object Target() => _Targets[int.Parse(words[1]) - 1];
            switch (words[0])
            {
                case "type":
                    ((InputView)Target()).Text = words.Length > 2 ? words[2].Replace("\\n", "\n") : "";
                    break;
                case "tap":
                    switch (Target())
                    {
                        case Button button:
                            button.SendClicked();
                            break;
                        case Row row:
                            row.List.SendItemTapped(row.Item);
                            break;
                        case Cell cell:
                            cell.SendTapped();
                            break;
                        default:
                            throw new ArgumentException("not something to tap");
                    }
                    break;
                case "toggle":
                    var toggle = (Switch)Target();
                    toggle.IsToggled = !toggle.IsToggled;
                    break;
                case "date":
                    ((DatePicker)Target()).Date = DateTime.ParseExact(words[2], "yyyy-MM-dd", CultureInfo.InvariantCulture);
                    break;
                case "tab":
                    var tabs = (TabbedPage)App.MainPage;
                    tabs.CurrentPage = tabs.Children[int.Parse(words[1]) - 1];
                    break;
                case "refresh":
                    ((ListView)Target()).SendRefreshing();
                    break;
                case "scroll":
                    ((ListView)Target()).ScrollDown();
                    break;
                case "back":
                    App.MainPage.Navigation.PopModalAsync();
                    break;
                default:
                    throw new ArgumentException("unknown command");
            }
        }
    }
}
