/*
 * Fetches the current UTC date and time from a public web time API and returns them deserialized
 * as a TimeDate. It returns null if the request, the status check or the parsing fails.
 */
using SoltaTor.Models;
using SoltaTor.Services.Interface;
using DalmeZa;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace SoltaTor.Services
{
    public class GoogleTimeService : IGoogleTimeService
    {
        private static readonly string url = "https://timeapi.io/api/Time/current/zone?timeZone=UTC";
        /// <summary>
        /// Shared by all calls so that repeated lookups reuse connections; it keeps the default
        /// HttpClient timeout.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();

        public async Task<TimeDate> GetGoogleDateNowAsync()
        {
            try
            {
                HttpResponseMessage response = await client.GetAsync(url);
                // Throws on any status outside 2xx, and the catch below turns that into a null
                // result.
                response.EnsureSuccessStatusCode();

                string jsonResponse = await response.Content.ReadAsStringAsync();

                TimeDate timeData;
                using (StringReader stringReader = new StringReader(jsonResponse))
                using (JsonTextReader jsonReader = new JsonTextReader(stringReader))
                {
                    JsonSerializer serializer = new JsonSerializer();
                    timeData = serializer.Deserialize<TimeDate>(jsonReader);
                    // A body of null makes timeData null, so this line throws, which also ends as
                    // null.
                    DortaRex.Instance.Debug($"[GoogleTimeService] Date: {timeData.Date}, Time: {timeData.Time}");
                }

                return timeData;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
