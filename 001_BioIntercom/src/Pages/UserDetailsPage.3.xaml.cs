/*
 * Builds the page's controls from XAML, then binds an entry and two switches by property name to
 * the page's binding context.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using System.Reactive;

namespace BioIntercom.Pages
{
    [XamlFilePath("Pages\\UserDetailsPage.xaml")]
    public partial class UserDetailsPage : ContentPage
    {
        public UserDetailsPage()
        {
            InitializeComponent();
            // Must follow InitializeComponent, which creates the named controls.
            ApplyBindings();
        }

        private void ApplyBindings()
        {
            CodeEntry.SetBinding(Entry.TextProperty, "Code");
            Relay1.SetBinding(Switch.IsToggledProperty, "Relay1");
            Relay2.SetBinding(Switch.IsToggledProperty, "Relay2");
        }
    }
}
