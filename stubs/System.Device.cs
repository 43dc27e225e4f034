// Stand-in for System.Device (not in Mono): the GeoCoordinate members DistanceCalculatorLight calls.
// Built unsigned as version 4.0.0.0, so Mono loads it in place of the .NET Framework assembly.
using System;
using System.Reflection;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Device.Location
{
    public class GeoCoordinate
    {
        private const double EarthRadiusMetres = 6371000;
        private readonly double latitude;
        private readonly double longitude;

        public GeoCoordinate(double latitude, double longitude)
        {
            this.latitude = latitude;
            this.longitude = longitude;
        }

        /// <summary>Great-circle (haversine) distance in metres.</summary>
        public double GetDistanceTo(GeoCoordinate other)
        {
            double toRadians = Math.PI / 180;
            double dLat = (other.latitude - latitude) * toRadians;
            double dLon = (other.longitude - longitude) * toRadians;
            double h = Math.Pow(Math.Sin(dLat / 2), 2) +
                       Math.Cos(latitude * toRadians) * Math.Cos(other.latitude * toRadians) * Math.Pow(Math.Sin(dLon / 2), 2);
            return 2 * EarthRadiusMetres * Math.Asin(Math.Sqrt(h));
        }
    }
}
