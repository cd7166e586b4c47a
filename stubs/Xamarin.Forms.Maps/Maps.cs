// Stand-in for the Xamarin.Forms.Maps package: positions, pins and a map view that lists its pins.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;

namespace Xamarin.Forms.Maps
{
    public struct Position
    {
        public Position(double latitude, double longitude)
        {
            // Latitude and longitude are stored as given; Xamarin.Forms.Maps clamps latitude to
            // -90..90 and longitude to -180..180 here.
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; }

        public double Longitude { get; }
    }

    public struct Distance
    {
        private const double MetersPerMile = 1609.344;

        public Distance(double meters)
        {
            Meters = meters;
        }

        public double Meters { get; }

        public double Miles => Meters / MetersPerMile;

        public static Distance FromMiles(double miles) => new Distance(miles * MetersPerMile);
    }

    public class MapSpan
    {
        public MapSpan(Position center, Distance radius)
        {
            Center = center;
            Radius = radius;
        }

        public Position Center { get; }

        public Distance Radius { get; }

        public static MapSpan FromCenterAndRadius(Position center, Distance radius) => new MapSpan(center, radius);
    }

    public enum PinType
    {
        Place
    }

    public class Pin
    {
        public PinType Type { get; set; }

        public Position Position { get; set; }

        public string Label { get; set; }

        public string Address { get; set; }
    }

    /// <summary>Address lookup; returns nothing unless the platform head sets Lookup.</summary>
    public class Geocoder
    {
        public static Func<string, IEnumerable<Position>> Lookup { get; set; }

        public Task<IEnumerable<Position>> GetPositionsForAddressAsync(string address)
        {
            var lookup = Lookup;
            return lookup == null ? Task.FromResult(Enumerable.Empty<Position>()) : Task.Run(() => lookup(address));
        }
    }

    /// <summary>Shows the visible region and one line per pin.</summary>
    public class Map : ContentView
    {
        private readonly Label _region = new Label();
        private readonly StackLayout _pins = new StackLayout();

        public Map()
        {
            var pins = new ObservableCollection<Pin>();
            pins.CollectionChanged += OnPinsChanged;
            Pins = pins;
            Content = new StackLayout { Children = { _region, _pins } };
        }

        public bool IsShowingUser { get; set; }

        public IList<Pin> Pins { get; }

        public MapSpan VisibleRegion { get; private set; }

        public void MoveToRegion(MapSpan mapSpan)
        {
            // The stub sets VisibleRegion at once; in Xamarin.Forms.Maps the renderer sets it
            // after the native map moves, so it can lag.
            VisibleRegion = mapSpan ?? throw new ArgumentNullException(nameof(mapSpan));
            _region.Text = $"{mapSpan.Center.Latitude:0.#####}, {mapSpan.Center.Longitude:0.#####} ({mapSpan.Radius.Miles:0.##} mi)";
        }

        private void OnPinsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            _pins.Children.Clear();
            foreach (var pin in Pins)
                _pins.Children.Add(new Label { Text = $"{pin.Label}: {pin.Address}" });
        }
    }
}
