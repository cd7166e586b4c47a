/*
 * Turns an address into a place pin for a map, using the address's first geocoding result and
 * labelling the pin with the contact's display name.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.Utils;
using Xamarin.Forms.Maps;

namespace QuabeRia.Apps.Common.ViewModel
{
    public class MapNavigateViewModel : BaseViewModel
    {
        Geocoder _geocoder;
        readonly ContactDetails _contactDetails;

        public MapNavigateViewModel(ContactDetails contactDetails)
        {
            _geocoder = new Geocoder();
            _contactDetails = contactDetails;
        }

        /// <summary>
        /// When geocoding throws, the error is logged and the pin sits at (0,0); an empty result
        /// also yields the default Position. Without contact details, the label is empty.
        /// </summary>
        public async Task<Pin> LoadPin(string address)
        {
            var position = new Position(0, 0);
            try
            {
                position = (await _geocoder.GetPositionsForAddressAsync(address)).FirstOrDefault();
            }
            catch (Exception e)
            {
                Log.Error(e);
            }

            return new Pin
            {
                Type = PinType.Place,
                Position = position,
                Label = _contactDetails != null ? _contactDetails.DisplayName : "",
                Address = address
            };
        }
    }
}
