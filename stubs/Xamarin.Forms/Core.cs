// Stand-in of Xamarin.Forms (Core): the elements, pages, navigation, bindings and styles that ElveNia,
// its XAML and the phone stand-in (stubs/Phone) use. Nothing is drawn: the phone prints the tree as text.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms.Xaml;

namespace Xamarin.Forms
{
    public class BindableObject
    {
        object _BindingContext;

        /// <summary>Property values; attributes that no typed property takes stay here too.</summary>
        public Dictionary<string, object> Values { get; } = new Dictionary<string, object>();

        public Element Parent { get; set; }

        public object BindingContext
        {
            get => _BindingContext ?? Parent?.BindingContext;
            set => _BindingContext = value;
        }

        public virtual void AddChild(object child)
        {
            throw new XamlParseException(GetType().Name + " takes no content");
        }

        protected T Get<T>(T defaultValue = default, [CallerMemberName] string name = null)
        {
            if (!Values.TryGetValue(name, out var value))
            {
                return defaultValue;
            }
            return (T)XamlLoader.ConvertTo(value is Binding binding ? binding.Evaluate(this) : value, typeof(T));
        }

        /// <summary>
        /// Setting raises no PropertyChanged, unlike Xamarin.Forms, where BindableObject notifies
        /// bindings and listeners; the result only tells callers whether the value changed, so they
        /// can raise their own events.
        /// </summary>
        protected bool Set<T>(T value, T defaultValue = default, [CallerMemberName] string name = null)
        {
            var old = Get(defaultValue, name);
            Values[name] = value;
            return !Equals(old, value);
        }
    }

    public class Element : BindableObject
    {
        public string StyleId { get; set; }

        public virtual IEnumerable<Element> LogicalChildren => Enumerable.Empty<Element>();
    }

    /// <summary>A list whose items get the owner as their parent.</summary>
    public class ElementList<T> : Collection<T> where T : Element
    {
        readonly Element _Owner;

        public ElementList(Element owner)
        {
            _Owner = owner;
        }

        protected override void InsertItem(int index, T item)
        {
            item.Parent = _Owner;
            base.InsertItem(index, item);
        }
    }

    public class VisualElement : Element
    {
        ResourceDictionary _Resources;
        Style _Style;

        public bool IsVisible { get => Get(true); set => Set(value, true); }

        public ResourceDictionary Resources { get => _Resources ??= new ResourceDictionary(); set => _Resources = value; }

        public Style Style
        {
            get => _Style;
            // Setters are applied once, when the style is set, and are not undone when it is
            // replaced or cleared, whereas Xamarin.Forms removes the old style's setters.
            set
            {
                _Style = value;
                value?.ApplyTo(this);
            }
        }
    }

    public class View : VisualElement
    {
    }

    public class Layout : View
    {
        public Layout()
        {
            Children = new ElementList<View>(this);
        }

        public IList<View> Children { get; }

        public override IEnumerable<Element> LogicalChildren => Children;

        public override void AddChild(object child)
        {
            Children.Add((View)child);
        }
    }

    public class StackLayout : Layout
    {
    }

    public class Grid : Layout
    {
        public IList<RowDefinition> RowDefinitions { get; } = new List<RowDefinition>();

        public IList<ColumnDefinition> ColumnDefinitions { get; } = new List<ColumnDefinition>();

        public static void SetRowSpan(BindableObject bindable, int value)
        {
            bindable.Values["Grid.RowSpan"] = value;
        }
    }

    public class RowDefinition : BindableObject
    {
    }

    public class ColumnDefinition : BindableObject
    {
    }

    public class Label : View
    {
        public string Text { get => Get<string>(); set => Set(value); }
    }

    public class Button : View
    {
        public string Text { get => Get<string>(); set => Set(value); }

        public event EventHandler Clicked;

        public void SendClicked()
        {
            Clicked?.Invoke(this, EventArgs.Empty);
        }
    }

    public class InputView : View
    {
        public string Text
        {
            get => Get<string>();
            set
            {
                var old = Text;
                if (Set(value))
                {
                    TextChanged?.Invoke(this, new TextChangedEventArgs(old, value));
                }
            }
        }

        public string Placeholder { get => Get<string>(); set => Set(value); }

        public event EventHandler<TextChangedEventArgs> TextChanged;
    }

    public class Entry : InputView
    {
        public bool IsPassword { get => Get<bool>(); set => Set(value); }
    }

    public class Editor : InputView
    {
    }

    public class Switch : View
    {
        public bool IsToggled
        {
            get => Get<bool>();
            set
            {
                if (Set(value))
                {
                    Toggled?.Invoke(this, new ToggledEventArgs(value));
                }
            }
        }

        public event EventHandler<ToggledEventArgs> Toggled;
    }

    public class DatePicker : View
    {
        public DateTime Date
        {
            get => Get(DateTime.Today);
            set
            {
                var old = Date;
                if (Set(value.Date, DateTime.Today))
                {
                    DateSelected?.Invoke(this, new DateChangedEventArgs(old, value.Date));
                }
            }
        }

        public event EventHandler<DateChangedEventArgs> DateSelected;
    }

    public class Image : View
    {
        public ImageSource Source { get => Get<ImageSource>(); set => Set(value); }
    }

    public class BoxView : View
    {
    }

    public class ActivityIndicator : View
    {
    }

    public class ImageSource
    {
        public string File { get; set; }

        public static ImageSource FromFile(string file)
        {
            return new ImageSource { File = file };
        }

        public static implicit operator ImageSource(string file)
        {
            return FromFile(file);
        }

        public override string ToString()
        {
            return File;
        }
    }

    public class WebView : View
    {
        public WebViewSource Source { get => Get<WebViewSource>(); set => Set(value); }
    }

    public class WebViewSource
    {
    }

    public class HtmlWebViewSource : WebViewSource
    {
        public string Html { get; set; }
    }

    public struct Color
    {
        public string Hex { get; private set; }

        /// <summary>
        /// The hex text is kept as given and never parsed, so this Color has no red, green, blue or
        /// alpha parts and accepts any string, unlike Xamarin.Forms, which converts it to
        /// components.
        /// </summary>
        public static Color FromHex(string hex)
        {
            return new Color { Hex = hex };
        }

        public static implicit operator Color(string hex)
        {
            return FromHex(hex);
        }

        public override string ToString()
        {
            return Hex;
        }
    }

    public class Cell : Element
    {
        public event EventHandler Tapped;

        public bool HasTapped => Tapped != null;

        public void SendTapped()
        {
            Tapped?.Invoke(this, EventArgs.Empty);
        }
    }

    public class ViewCell : Cell
    {
        View _View;

        public View View
        {
            get => _View;
            set
            {
                _View = value;
                value.Parent = this;
            }
        }

        public override IEnumerable<Element> LogicalChildren => new Element[] { View };

        public override void AddChild(object child)
        {
            View = (View)child;
        }
    }

    public class TableView : View
    {
        TableRoot _Root;

        public TableRoot Root
        {
            get => _Root;
            set
            {
                _Root = value;
                value.Parent = this;
            }
        }

        public override IEnumerable<Element> LogicalChildren => new Element[] { Root };

        public override void AddChild(object child)
        {
            Root = (TableRoot)child;
        }
    }

    public class TableRoot : Element
    {
        public TableRoot()
        {
            Sections = new ElementList<TableSection>(this);
        }

        public IList<TableSection> Sections { get; }

        public override IEnumerable<Element> LogicalChildren => Sections;

        public override void AddChild(object child)
        {
            Sections.Add((TableSection)child);
        }
    }

    public class TableSection : Element
    {
        public TableSection()
        {
            Cells = new ElementList<Cell>(this);
        }

        public IList<Cell> Cells { get; }

        public override IEnumerable<Element> LogicalChildren => Cells;

        public override void AddChild(object child)
        {
            Cells.Add((Cell)child);
        }
    }

    public class DataTemplate
    {
        readonly Func<object> _LoadTemplate;

        public DataTemplate(Func<object> loadTemplate)
        {
            _LoadTemplate = loadTemplate;
        }

        public object CreateContent()
        {
            return _LoadTemplate();
        }
    }

    public class ListView : View
    {
        /// <summary>How many rows the screen shows at once.</summary>
        public const int VisibleRows = 6;

        IEnumerable _ItemsSource;
        View _Footer;
        readonly Dictionary<object, Cell> _Cells = new Dictionary<object, Cell>();

        public IEnumerable ItemsSource
        {
            get => _ItemsSource;
            set
            {
                _ItemsSource = value;
                _Cells.Clear();
                FirstVisibleRow = Math.Max(0, Math.Min(FirstVisibleRow, Items.Count - VisibleRows));
                SendItemsAppearing(FirstVisibleRow, FirstVisibleRow + VisibleRows);
            }
        }

        public DataTemplate ItemTemplate { get; set; }

        public View Footer
        {
            get => _Footer;
            set
            {
                _Footer = value;
                value.Parent = this;
            }
        }

        public bool IsRefreshing { get; set; }

        public int FirstVisibleRow { get; private set; }

        public List<object> Items => _ItemsSource?.Cast<object>().ToList() ?? new List<object>();

        public event EventHandler<ItemTappedEventArgs> ItemTapped;

        public event EventHandler<ItemVisibilityEventArgs> ItemAppearing;

        public event EventHandler Refreshing;

        /// <summary>The row of an item, made from ItemTemplate with the item as its BindingContext.</summary>
        public Cell CellOf(object item)
        {
            if (!_Cells.TryGetValue(item, out var cell))
            {
                cell = (Cell)ItemTemplate.CreateContent();
                cell.BindingContext = item;
                cell.Parent = this;
                _Cells[item] = cell;
            }
            return cell;
        }

        public void SendItemTapped(object item)
        {
            ItemTapped?.Invoke(this, new ItemTappedEventArgs(null, item));
        }

        public void SendRefreshing()
        {
            IsRefreshing = true;
            Refreshing?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Scrolls one screen down; rows coming into view raise ItemAppearing.</summary>
        public void ScrollDown()
        {
            int old = FirstVisibleRow;
            FirstVisibleRow = Math.Max(0, Math.Min(old + VisibleRows, Items.Count - VisibleRows));
            SendItemsAppearing(Math.Max(old + VisibleRows, FirstVisibleRow), FirstVisibleRow + VisibleRows);
        }

        /// <summary>
        /// ItemAppearing is queued here from ItemsSource and ScrollDown, for at most VisibleRows
        /// rows, while in Xamarin.Forms the platform raises it as each cell is rendered.
        /// </summary>
        void SendItemsAppearing(int from, int to)
        {
            var items = Items;
            for (int i = from; i < Math.Min(to, items.Count); i++)
            {
                var args = new ItemVisibilityEventArgs(items[i], i);
                Device.BeginInvokeOnMainThread(() => ItemAppearing?.Invoke(this, args));
            }
        }
    }

    public class Page : VisualElement
    {
        public string Title { get => Get<string>(); set => Set(value); }

        /// <summary>
        /// Every page shares the one modal stack and there is no PushAsync, unlike Xamarin.Forms,
        /// where a page's Navigation also pushes and pops within its NavigationPage.
        /// </summary>
        public INavigation Navigation => ModalNavigation.Instance;

        protected bool HasAppeared { get; private set; }

        public event EventHandler Appearing;

        public event EventHandler Disappearing;

        protected virtual void OnAppearing()
        {
        }

        protected virtual void OnDisappearing()
        {
        }

        public virtual void SendAppearing()
        {
            if (HasAppeared)
            {
                return;
            }
            HasAppeared = true;
            OnAppearing();
            Appearing?.Invoke(this, EventArgs.Empty);
        }

        public virtual void SendDisappearing()
        {
            if (!HasAppeared)
            {
                return;
            }
            HasAppeared = false;
            OnDisappearing();
            Disappearing?.Invoke(this, EventArgs.Empty);
        }

        public Task DisplayAlert(string title, string message, string cancel)
        {
            return Alert.Show(title, message, false, cancel);
        }

        public async Task<bool> DisplayAlert(string title, string message, string accept, string cancel)
        {
            return await Alert.Show(title, message, false, accept, cancel) == accept;
        }

        public Task<string> DisplayActionSheet(string title, string cancel, string destruction, params string[] buttons)
        {
            return Alert.Show(title, null, true, buttons.Append(destruction).Append(cancel).Where(b => b != null).ToArray());
        }
    }

    public class ContentPage : Page
    {
        View _Content;

        public View Content
        {
            get => _Content;
            set
            {
                _Content = value;
                value.Parent = this;
            }
        }

        public override IEnumerable<Element> LogicalChildren => new Element[] { Content };

        public override void AddChild(object child)
        {
            Content = (View)child;
        }
    }

    public class NavigationPage : Page
    {
        public NavigationPage(Page root)
        {
            CurrentPage = root;
            root.Parent = this;
        }

        /// <summary>
        /// CurrentPage always stays the root page, as nothing here can push onto a NavigationPage,
        /// while in Xamarin.Forms it follows PushAsync and PopAsync.
        /// </summary>
        public Page CurrentPage { get; }

        public override void SendAppearing()
        {
            base.SendAppearing();
            CurrentPage.SendAppearing();
        }

        public override void SendDisappearing()
        {
            base.SendDisappearing();
            CurrentPage.SendDisappearing();
        }
    }

    public class TabbedPage : Page
    {
        Page _CurrentPage;

        public TabbedPage()
        {
            Children = new ElementList<Page>(this);
        }

        public IList<Page> Children { get; }

        public Page CurrentPage
        {
            get => _CurrentPage ?? Children.FirstOrDefault();
            set
            {
                if (HasAppeared)
                {
                    CurrentPage.SendDisappearing();
                }
                _CurrentPage = value;
                if (HasAppeared)
                {
                    value.SendAppearing();
                }
            }
        }

        public override void AddChild(object child)
        {
            Children.Add((Page)child);
        }

        public override void SendAppearing()
        {
            base.SendAppearing();
            CurrentPage?.SendAppearing();
        }

        public override void SendDisappearing()
        {
            base.SendDisappearing();
            CurrentPage?.SendDisappearing();
        }
    }

    public class Application : Element
    {
        Page _MainPage;

        public Application()
        {
            Current = this;
        }

        public static Application Current { get; set; }

        public ResourceDictionary Resources { get; set; } = new ResourceDictionary();

        /// <summary>Setting it closes every modal page and shows the new page.</summary>
        public Page MainPage
        {
            get => _MainPage;
            set
            {
                var stack = ModalNavigation.Instance.Stack;
                while (stack.Count > 0)
                {
                    var top = stack[stack.Count - 1];
                    stack.RemoveAt(stack.Count - 1);
                    top.SendDisappearing();
                }
                _MainPage?.SendDisappearing();
                _MainPage = value;
                value.SendAppearing();
            }
        }
    }

    public interface INavigation
    {
        IReadOnlyList<Page> ModalStack { get; }

        Task PushModalAsync(Page page);

        Task<Page> PopModalAsync();
    }

    /// <summary>The one modal stack of the app.</summary>
    public class ModalNavigation : INavigation
    {
        public static ModalNavigation Instance { get; } = new ModalNavigation();

        public List<Page> Stack { get; } = new List<Page>();

        public IReadOnlyList<Page> ModalStack => Stack.ToList();

        Page Top => Stack.LastOrDefault() ?? Application.Current?.MainPage;

        public Task PushModalAsync(Page page)
        {
            var below = Top;
            Stack.Add(page);
            below?.SendDisappearing();
            page.SendAppearing();
            return Task.CompletedTask;
        }

        public Task<Page> PopModalAsync()
        {
            if (Stack.Count == 0)
            {
                return Task.FromResult<Page>(null);
            }
            var page = Stack[Stack.Count - 1];
            Stack.RemoveAt(Stack.Count - 1);
            page.SendDisappearing();
            Top?.SendAppearing();
            return Task.FromResult(page);
        }
    }

    /// <summary>An alert or action sheet that waits for the platform (the phone stand-in, or a test) to answer.</summary>
    public class Alert
    {
        readonly TaskCompletionSource<string> _Answer = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

        public static List<Alert> Pending { get; } = new List<Alert>();

        public string Title { get; private set; }

        public string Message { get; private set; }

        public bool IsActionSheet { get; private set; }

        /// <summary>The buttons; for an alert the last one is its cancel button.</summary>
        public string[] Buttons { get; private set; }

        public static Task<string> Show(string title, string message, bool isActionSheet, params string[] buttons)
        {
            var alert = new Alert { Title = title, Message = message, IsActionSheet = isActionSheet, Buttons = buttons };
            Pending.Add(alert);
            return alert._Answer.Task;
        }

        public void Answer(string button)
        {
            Pending.Remove(this);
            _Answer.SetResult(button);
        }
    }

    public static class Device
    {
        /// <summary>The main thread's queue, set by the platform.</summary>
        public static SynchronizationContext MainThread { get; set; }

        /// <summary>
        /// Without a MainThread set, the action goes to the thread pool through a plain
        /// SynchronizationContext, unlike Xamarin.Forms, which runs it on the platform's UI thread.
        /// </summary>
        public static void BeginInvokeOnMainThread(Action action)
        {
            (MainThread ?? new SynchronizationContext()).Post(_ => action(), null);
        }
    }

    public class TextChangedEventArgs : EventArgs
    {
        public TextChangedEventArgs(string oldTextValue, string newTextValue)
        {
            OldTextValue = oldTextValue;
            NewTextValue = newTextValue;
        }

        public string OldTextValue { get; }

        public string NewTextValue { get; }
    }

    public class ToggledEventArgs : EventArgs
    {
        public ToggledEventArgs(bool value)
        {
            Value = value;
        }

        public bool Value { get; }
    }

    public class DateChangedEventArgs : EventArgs
    {
        public DateChangedEventArgs(DateTime oldDate, DateTime newDate)
        {
            OldDate = oldDate;
            NewDate = newDate;
        }

        public DateTime OldDate { get; }

        public DateTime NewDate { get; }
    }

    public class ItemTappedEventArgs : EventArgs
    {
        public ItemTappedEventArgs(object group, object item)
        {
            Group = group;
            Item = item;
        }

        public object Group { get; }

        public object Item { get; }
    }

    public class ItemVisibilityEventArgs : EventArgs
    {
        public ItemVisibilityEventArgs(object item, int itemIndex)
        {
            Item = item;
            ItemIndex = itemIndex;
        }

        public object Item { get; }

        public int ItemIndex { get; }
    }

    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);

        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }

    /// <summary>A {Binding}, evaluated each time its property is read.</summary>
    public class Binding
    {
        public string Path { get; set; }

        /// <summary>The source; a Func&lt;object&gt; stands for {x:Reference}.</summary>
        public object Source { get; set; }

        public IValueConverter Converter { get; set; }

        public object ConverterParameter { get; set; }

        public object Evaluate(BindableObject target)
        {
            var value = Source is Func<object> reference ? reference() : Source ?? target.BindingContext;
            foreach (var part in (Path ?? ".").Split('.').Where(p => p != ""))
            {
                value = value?.GetType().GetProperty(part)?.GetValue(value);
            }
            // The converter gets typeof(object) as targetType rather than the bound property's
            // type that Xamarin.Forms passes, and ConvertBack is never called.
            return Converter == null ? value : Converter.Convert(value, typeof(object), ConverterParameter, CultureInfo.CurrentCulture);
        }
    }

    public class BindableProperty
    {
        public string PropertyName { get; private set; }

        /// <summary>
        /// Only the name is kept; the return type, declaring type and default value are ignored,
        /// whereas Xamarin.Forms records them and uses the default for unset properties.
        /// </summary>
        public static BindableProperty Create(string propertyName, Type returnType, Type declaringType, object defaultValue)
        {
            return new BindableProperty { PropertyName = propertyName };
        }
    }

    public class ResourceDictionary : Dictionary<string, object>
    {
    }

    public class Style : BindableObject
    {
        public string TargetType { get; set; }

        public Style BasedOn { get; set; }

        public IList<Setter> Setters { get; } = new List<Setter>();

        public override void AddChild(object child)
        {
            Setters.Add((Setter)child);
        }

        public void ApplyTo(BindableObject target)
        {
            BasedOn?.ApplyTo(target);
            foreach (var setter in Setters)
            {
                XamlLoader.SetProperty(target, setter.Property, setter.Value);
            }
        }
    }

    public class Setter : BindableObject
    {
        public string Property { get; set; }

        public object Value { get; set; }
    }

    /// <summary>
    /// VisualStateManager has no members here, so visual states and their setters are never
    /// applied, unlike Xamarin.Forms, which switches states such as Normal and Disabled.
    /// </summary>
    public static class VisualStateManager
    {
    }

    public class VisualStateGroup : BindableObject
    {
        public IList<VisualState> States { get; } = new List<VisualState>();

        public override void AddChild(object child)
        {
            States.Add((VisualState)child);
        }
    }

    public class VisualState : BindableObject
    {
        public IList<Setter> Setters { get; } = new List<Setter>();
    }
}

namespace Xamarin.Forms.PlatformConfiguration
{
    /// <summary>The Android platform of the platform-specific properties, which the stand-in ignores.</summary>
    public sealed class Android
    {
    }
}
