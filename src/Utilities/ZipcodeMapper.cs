using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using Newtonsoft.Json;

namespace BelveTia.Utilities
{
    /// <summary>
    /// Represents a zipcode location entry from the location_map.json file
    /// </summary>
    public class ZipcodeLocation
    {
        [JsonProperty("ZIP Code")]
        public string ZipCode { get; set; }

        [JsonProperty("City")]
        public string City { get; set; }

        [JsonProperty("Latitude & Longitude")]
        public double[] Coordinates { get; set; }

        [JsonProperty("Mapped ZIP")]
        public string MappedZip { get; set; }

        /// <summary>
        /// Coordinates are read as [latitude, longitude]; a missing or short array yields 0, which
        /// places the entry at 0,0 in distance sorting.
        /// </summary>
        public double Latitude => Coordinates?.Length >= 1 ? Coordinates[0] : 0;
        public double Longitude => Coordinates?.Length >= 2 ? Coordinates[1] : 0;
        /// <summary>
        /// Only entries whose "Mapped ZIP" is "Yes" in any letter case count as valid targets; a
        /// null value is invalid.
        /// </summary>
        public bool IsValid => MappedZip?.Equals("Yes", StringComparison.OrdinalIgnoreCase) == true;
    }

    /// <summary>
    /// Utility class for mapping zipcodes using geospatial data
    /// Finds closest valid zipcodes based on first 3 digits match
    /// </summary>
    public static class ZipcodeMapper
    {
        private static List<ZipcodeLocation> _locationData;
        private static readonly object _lock = new object();

        /// <summary>
        /// Loads the zipcode location data from the JSON file in the addin's Resources folder
        /// </summary>
        public static void LoadLocationData()
        {
            // Unlocked fast path; once loaded, the list is never replaced, so later calls return
            // without taking the lock.
            if (_locationData != null)
                return;

            lock (_lock)
            {
                // Second check inside the lock so two threads that passed the first check load the
                // file only once.
                if (_locationData != null)
                    return;

                try
                {
                    // Load external JSON file from addin folder
                    string addinDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    string jsonFilePath = Path.Combine(addinDirectory, "Resources", "location_map_v3.json");

                    if (File.Exists(jsonFilePath))
                    {
                        string jsonContent = File.ReadAllText(jsonFilePath);
                        // If the file holds JSON null, the result is null and the next line
                        // throws, which the catch turns into an empty list.
                        _locationData = JsonConvert.DeserializeObject<List<ZipcodeLocation>>(jsonContent);
                        Console.WriteLine($"[ZipcodeMapper] Loaded {_locationData.Count} zipcode locations");
                    }
                    else
                    {
                        Console.WriteLine($"[ZipcodeMapper] ERROR: location_map_v3.json not found at {jsonFilePath}");
                        // A missing file leaves an empty, non-null list, so every later lookup
                        // returns no matches instead of failing.
                        _locationData = new List<ZipcodeLocation>();
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[ZipcodeMapper] ERROR loading location data: {ex.Message}");
                    _locationData = new List<ZipcodeLocation>();
                }
            }
        }

        /// <summary>
        /// Finds the closest valid zipcodes for a given input zipcode
        /// </summary>
        /// <param name="inputZipcode">The input zipcode (typically 5 digits)</param>
        /// <param name="count">Number of closest zipcodes to return (default 10)</param>
        /// <returns>List of closest valid zipcodes</returns>
        public static List<ZipcodeLocation> FindClosestValidZipcodes(string inputZipcode, int count = 10)
        {
            LoadLocationData();

            // Three characters are the minimum because matching works on the first three of the
            // input.
            if (string.IsNullOrWhiteSpace(inputZipcode) || inputZipcode.Length < 3)
            {
                Console.WriteLine($"[ZipcodeMapper] Invalid input zipcode");
                return new List<ZipcodeLocation>();
            }

            // Take the first 3 digits of the input zipcode
            string firstThreeDigits = inputZipcode.Substring(0, 3);
            Console.WriteLine($"[ZipcodeMapper] Searching for zipcodes starting with: {firstThreeDigits}");

            // Filter for valid zipcodes with matching first 3 digits
            var validZipcodes = _locationData
                .Where(z => z.IsValid)
                .ToList();

            Console.WriteLine($"[ZipcodeMapper] Found {validZipcodes.Count} total valid zipcodes");

            // Plain StartsWith uses culture comparison; entries with a null ZipCode throw here.
            var matchingZipcodes = validZipcodes
                .Where(z => z.ZipCode.StartsWith(firstThreeDigits))
                .ToList();

            Console.WriteLine($"[ZipcodeMapper] Found {matchingZipcodes.Count} valid zipcodes starting with {firstThreeDigits}");

            // If we have exact matches, return them
            if (matchingZipcodes.Count > 0)
            {
                // Exact prefix matches are returned in file order, not by distance, and capped at
                // count.
                var result = matchingZipcodes.Take(count).ToList();
                Console.WriteLine($"[ZipcodeMapper] Returning {result.Count} exact matches:");
                foreach (var zip in result)
                {
                    Console.WriteLine($"  - {zip.ZipCode} ({zip.City}) - Lat: {zip.Latitude}, Lon: {zip.Longitude}");
                }
                return result;
            }

            // If no exact matches, find closest by geographic distance
            Console.WriteLine($"[ZipcodeMapper] No exact matches found, searching for closest geographic matches...");

            // Find reference location (first zipcode with matching first 3 digits)
            var referenceZipcode = _locationData
                .FirstOrDefault(z => z.ZipCode.StartsWith(firstThreeDigits));

            // A prefix absent from the whole table gives an empty result rather than a guess.
            if (referenceZipcode == null)
            {
                Console.WriteLine($"[ZipcodeMapper] No reference zipcode found for {firstThreeDigits}");
                return new List<ZipcodeLocation>();
            }

            double refLat = referenceZipcode.Latitude;
            double refLon = referenceZipcode.Longitude;
            Console.WriteLine($"[ZipcodeMapper] Using reference point: {referenceZipcode.ZipCode} ({referenceZipcode.City}) - Lat: {refLat}, Lon: {refLon}");

            // Calculate distance and sort
            var sortedByDistance = validZipcodes
                .Select(z => new
                {
                    Zipcode = z,
                    Distance = CalculateDistance(refLat, refLon, z.Latitude, z.Longitude)
                })
                .OrderBy(x => x.Distance)
                .Take(count)
                .ToList();

            Console.WriteLine($"[ZipcodeMapper] Top {sortedByDistance.Count} closest valid zipcodes:");
            foreach (var item in sortedByDistance)
            {
                Console.WriteLine($"  - {item.Zipcode.ZipCode} ({item.Zipcode.City}) - Distance: {item.Distance:F2} km");
            }

            return sortedByDistance.Select(x => x.Zipcode).ToList();
        }

        /// <summary>
        /// Calculates the great circle distance between two points on Earth (using Haversine formula)
        /// </summary>
        private static double CalculateDistance(double lat1, double lon1, double lat2, double lon2)
        {
            const double earthRadiusKm = 6371.0;

            // Degree differences converted to radians; the formula needs radians throughout.
            double dLat = (lat2 - lat1) * Math.PI / 180.0;
            double dLon = (lon2 - lon1) * Math.PI / 180.0;

            double lat1Rad = lat1 * Math.PI / 180.0;
            double lat2Rad = lat2 * Math.PI / 180.0;

            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                       Math.Cos(lat1Rad) * Math.Cos(lat2Rad) *
                       Math.Sin(dLon / 2) * Math.Sin(dLon / 2);

            // Atan2 form keeps precision for very small and near-antipodal distances; c is the
            // central angle in radians.
            double c = 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));

            // Example: points one degree of latitude apart give c of about 0.01745, or about 111.2
            // km.
            return earthRadiusKm * c;
        }

        /// <summary>
        /// Gets the best matching zipcode for location-based operations
        /// </summary>
        /// <param name="inputZipcode">The input zipcode</param>
        /// <returns>The closest valid zipcode, or the original if no match found</returns>
        public static string GetBestZipcode(string inputZipcode)
        {
            // Asks for only the single best candidate.
            var closestZipcodes = FindClosestValidZipcodes(inputZipcode, 1);
            
            if (closestZipcodes.Count > 0)
            {
                var zipCode = closestZipcodes[0].ZipCode;
                // Table codes of 3 or 4 characters are right-padded with zeros to five, e.g. "123"
                // becomes "12300".
                if (zipCode.Length == 3)
                {
                    return zipCode + "00";
                }
                else if (zipCode.Length == 4)
                {
                    return zipCode + "0";
                }
                else
                {
                    return zipCode;
                }
            }

            // Fallback: if no mapping found, return input padded to 5 digits when it has 3 or 4
            if (inputZipcode.Length == 3)
            {
                return inputZipcode + "00";
            }
            else if (inputZipcode.Length == 4)
            {
                return inputZipcode + "0";
            }
            return inputZipcode;
        }
    }
}
