/*
 * Estimates how far apart two countries are as the great-circle distance between per-country
 * coordinates. A static constructor fills a lookup table once from an embedded JSON resource.
 * GetDistanceTo then looks up both countries, using the machine's region as the origin when none
 * is given. It returns double.MaxValue when either country is unknown, so such countries sort
 * last.
 */
using System;
using System.Collections.Generic;
using System.Device.Location;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;

namespace WebBootstrapper.DistanceCalculator
{
  public static class DistanceCalculatorLight
  {
    #region Constants
      /// <summary>
      /// Keys are the Country strings exactly as they appear in the JSON, and lookups upper-case
      /// their input, so only upper-case keys can ever match.
      /// </summary>
      static readonly Dictionary<string, CountryRecord> KnownCountries;
      static DistanceCalculatorLight()
      {
          KnownCountries = new Dictionary<string, CountryRecord>();
          LoadCountryRecords();
      }
      
      private static bool LoadCountryRecords()
      {
          var assembly = Assembly.GetExecutingAssembly();

          const string resName = "WebBootstrapper.DistanceCalculator.countries.json";
          using (var stream = assembly.GetManifestResourceStream(resName))
          {
            // A missing resource leaves the table empty, so every distance becomes
            // double.MaxValue.
            if (stream == null) return false;
            using (var reader = new System.IO.StreamReader(stream))
            {
                var inputJson = reader.ReadToEnd();
                var jse = new JavaScriptSerializer();
                var countryRecords = jse.Deserialize<List<CountryRecord>>(inputJson);

                foreach (var cRecord in countryRecords)
                {
                  // Empty names are skipped, and the first record for a repeated name wins.
                  if(!string.IsNullOrEmpty(cRecord.Country) && !KnownCountries.ContainsKey(cRecord.Country))
                    KnownCountries.Add(cRecord.Country, cRecord);
                }
            }

            return true;
          }
        }
      
      #endregion
    public static string GetSystemRegionCode()
    {
      try
      {
        return new System.Globalization.RegionInfo(System.Globalization.CultureInfo.InstalledUICulture.LCID).TwoLetterISORegionName.ToLower();
      }
      catch
      {
          // Used when the installed UI culture yields no region; GetDistanceTo upper-cases it to
          // XX before the lookup.
          return "xx";
      }
    }
    public static double GetDistanceTo(string countryCode, string fromCountryCode = null)
    {
      // if no from given use system country
      if (string.IsNullOrEmpty(fromCountryCode))
        fromCountryCode = GetSystemRegionCode().ToUpper();

      if (!KnownCountries.TryGetValue(fromCountryCode.ToUpper(), out CountryRecord fromCountry) || !KnownCountries.TryGetValue(countryCode.ToUpper(), out CountryRecord toCountry))
      {
          return double.MaxValue;
      }

      var fromCoord = new GeoCoordinate(fromCountry.Latitude, fromCountry.Longitude);
      var toCoordinate = new GeoCoordinate(toCountry.Latitude, toCountry.Longitude);
      return fromCoord.GetDistanceTo(toCoordinate);
    }
  }
}
