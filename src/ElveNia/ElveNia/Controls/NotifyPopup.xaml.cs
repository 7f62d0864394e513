/*
 * Shows a text message as a popup that removes itself after a delay in milliseconds. When the
 * popup appears it starts a timer, and when the timer fires the popup is taken off the popup
 * navigation stack.
 */
using Rg.Plugins.Popup.Pages;
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Timers;
using Rg.Plugins.Popup.Services;
using Rg.Plugins.Popup.Extensions;

namespace ElveNia.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NotifyPopup : PopupPage
    {
        public string Content 
        {
            get 
            {
                return label.Text;
            }
            set 
            {
                label.Text = value;
            }
        }
        public double Interval { get; set; }

        public NotifyPopup(string content) : this(content, 2000)
        {
            
        }

        public NotifyPopup(string content, double interval)
        {
            InitializeComponent();

            // The Content setter writes to the label created by InitializeComponent, so this
            // assignment must come after that call.
            Content = content;
            Interval = interval;
        }

        protected override void OnAppearing()
        {
            var timer = new Timer
            {
                Enabled = true,
                Interval = this.Interval
            };
            timer.Elapsed += delegate
            {
                // A System.Timers.Timer repeats by default, so it is stopped on the first tick.
                timer.Stop();
                timer.Dispose();
                // Elapsed runs on a pool thread, so the page removal is sent to the UI thread.
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    await this.Navigation.RemovePopupPageAsync(this);
                });
            };
            timer.Start();
        }
    }
}
