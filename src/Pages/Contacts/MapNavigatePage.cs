/*
 * Shows one map pin for a contact's address, centred in a five-mile radius. The constructor sets
 * the title and view model and creates the map, but nothing is put on screen until MakeMap runs.
 * OnAppearing calls MakeMap each time the page appears, so the pin is reloaded from Address and
 * the layout is rebuilt on every showing.
 */
using System;
using System.Threading.Tasks;
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.Utils;
using QuabeRia.Apps.Common.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Maps;

namespace QuabeRia.Apps.Common.Pages.Contacts
{
    public class MapNavigatePage : MapNavigatePageXaml
    {
        private Map _Map;
        public String Address { get; set; }

        public MapNavigatePage(ContactDetails contactDetails, String Address)
        {
            // A null contact leaves the title empty.
            Title = contactDetails != null ? contactDetails.DisplayName : "";
            BindingContext = new MapNavigateViewModel(contactDetails);
            this.Address = Address;

            _Map = new Map { IsShowingUser = true, VerticalOptions = LayoutOptions.FillAndExpand, HorizontalOptions = LayoutOptions.FillAndExpand };

        }

        public async Task MakeMap()
        {
            try
            {
                // If loading the pin throws, the catch logs it and Content is left as it was, so
                // the map is not shown for that attempt.
                var pin = await ViewModel.LoadPin(Address);
                // Clearing first keeps exactly one pin on the reused map across repeated
                // appearances.
                _Map.Pins.Clear();
                _Map.Pins.Add(pin);
                _Map.MoveToRegion(
                    MapSpan.FromCenterAndRadius(pin.Position,
                        Distance.FromMiles(5)));
                var relativeLayout = new RelativeLayout();
                relativeLayout.Children.Add(_Map,
                    Constraint.RelativeToParent(parent => 0),
                    Constraint.RelativeToParent(parent => 0),
                    Constraint.RelativeToParent(parent => parent.Width),
                    Constraint.RelativeToParent(parent => parent.Height));
                Content = relativeLayout;

            }
            catch (Exception ex)
            {
                Log.Error(ex, false);
            }
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            await MakeMap();


        }

        
    }


}
