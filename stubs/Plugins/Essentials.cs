// Stand-in of Xamarin.Essentials: MainThread posts to the phone's main-thread queue; Geolocation answers the fix in
// setting ELVENIA_GPS ("lat,lng") and, with none, throws FeatureNotSupportedException, as there is no GPS here.
using System;
using System.Globalization;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class MainThread
    {
        public static void BeginInvokeOnMainThread(Action action)
        {
            Xamarin.Forms.Device.BeginInvokeOnMainThread(action);
        }
    }

    public enum GeolocationAccuracy
    {
        Default,
        Lowest,
        Low,
        Medium,
        High,
        Best
    }

    public class GeolocationRequest
    {
        public GeolocationRequest(GeolocationAccuracy accuracy)
        {
            DesiredAccuracy = accuracy;
        }

        public GeolocationAccuracy DesiredAccuracy { get; set; }
    }

    public class Location
    {
        public double Latitude { get; set; }

        public double Longitude { get; set; }
    }

    public static class Geolocation
    {
        /// <summary>
        /// The request and its DesiredAccuracy are ignored, unlike Xamarin.Essentials, which asks
        /// the platform location service for that accuracy.
        /// </summary>
        public static async Task<Location> GetLocationAsync(GeolocationRequest request)
        {
            await Task.Yield();
            var fix = Environment.GetEnvironmentVariable("ELVENIA_GPS");
            if (string.IsNullOrWhiteSpace(fix))
            {
                throw new FeatureNotSupportedException("No GPS: set ELVENIA_GPS to \"lat,lng\".");
            }
            var parts = fix.Split(',');
            return new Location
            {
                Latitude = double.Parse(parts[0], CultureInfo.InvariantCulture),
                Longitude = double.Parse(parts[1], CultureInfo.InvariantCulture)
            };
        }
    }

    public class FeatureNotSupportedException : NotSupportedException
    {
        public FeatureNotSupportedException(string message) : base(message)
        {
        }
    }

    public class PermissionException : UnauthorizedAccessException
    {
    }
}
