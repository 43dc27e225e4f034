/*
 * Holds one country's name key and its coordinates, as read from embedded JSON.
 */
namespace WebBootstrapper.DistanceCalculator
{
  internal class CountryRecord
  {
      public string Country { get; set; }
      public double Latitude { get; set; }
      public double Longitude { get; set; }
  }
}
