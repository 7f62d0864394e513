/*
 * Popup page shown while work is in progress, displaying the given tip text in its label.
 */
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ElveNia.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Loading : PopupPage
    {
        public Loading(string tip)
        {
            InitializeComponent();
            label.Text = tip;
        }
    }
}
