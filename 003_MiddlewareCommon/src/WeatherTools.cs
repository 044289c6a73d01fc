/*
 * Fetches current-weather JSON from OpenWeatherMap by postal code or by city id, using a base URL
 * and API key that the constructor requires from the Middleware.Common section. Both lookups build
 * a query URL in imperial units and send it synchronously through the shared HttpClient. Each
 * returns the body on success or an empty string otherwise.
 */
using System.Net.Http;
using Microsoft.Extensions.Configuration;

namespace Middleware.Common
{
    public class WeatherTools
    {
        string openWeatherMapApiUrl = string.Empty;
        string openWeatherMapApiKey = string.Empty;

        public WeatherTools(IConfiguration configuration)
        {
            IConfigurationSection section = configuration.GetSection("Middleware.Common");
            if (section != null)
            {
                openWeatherMapApiUrl = section["OpenWeatherMap.ApiUrl"];
                openWeatherMapApiKey = section["OpenWeatherMap.ApiKey"];

                // An instance is never created without both values, so the request methods can
                // rely on them.
                if (string.IsNullOrEmpty(openWeatherMapApiUrl)) { throw new System.Exception("OpenWeatherMap.ApiUrl key not present or empty in Middleware.Common section of configuration file."); }
                if (string.IsNullOrEmpty(openWeatherMapApiKey)) { throw new System.Exception("OpenWeatherMap.ApiKey key not present or empty in Middleware.Common section of configuration file."); }
            }
            else
            {
                throw new System.Exception("Unable to read configuration: Middleware.Common section not present in configuration file.");
            }
        }

        public string GetWeatherJson(string postalCode, string countryCode)
        {
            string result = string.Empty;
            string url = string.Empty;

            // Postal codes are trimmed, cut at the first space, and shortened to three characters
            // if they do not start with a digit: "K1A 0B1" becomes "K1A", "SW1A 1AA" becomes
            // "SW1", while "12345" stays whole.
            postalCode = postalCode.Trim();
            if (postalCode.Contains(" "))
            {
                postalCode = postalCode.Split(' ')[0];
            }
            // Only the first character is tested; an empty code stays empty because both
            // substrings have length zero.
            if (!int.TryParse(postalCode.Substring(0, System.Math.Min(1, postalCode.Length)), out int _))
            {
                // not a US postal code; pass only 3 characters for locality (e.g. Canada, UK, etc.)
                postalCode = postalCode.Substring(0, System.Math.Min(3, postalCode.Length));
            }

            // zip takes the code and the country joined by a comma, for example zip=K1A,CA.
            url = $"{openWeatherMapApiUrl ?? "https://api.openweathermap.org/data/2.5"}/weather?zip={postalCode},{countryCode}&units=imperial&appid={openWeatherMapApiKey ?? string.Empty}";

            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                var sendTask = CommonResources.httpClient.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                // Blocks the calling thread until the reply arrives; a network failure surfaces as
                // an AggregateException thrown by Wait.
                sendTask.Wait();

                if (sendTask.Result.IsSuccessStatusCode)
                {
                    var readTask = sendTask.Result.Content.ReadAsStringAsync();
                    readTask.Wait();

                    result = readTask.Result;
                }
                // The response is disposed explicitly because it sits outside a using block; a
                // non-success status is neither thrown nor logged and only leaves the result
                // empty.
                sendTask.Result.Dispose();
            }

            return result;
        }

        /// <summary>
        /// Same request flow as the postal-code overload, keyed by OpenWeatherMap's numeric city
        /// id.
        /// </summary>
        public string GetWeatherJson(int cityId)
        {
            string forecastJson = string.Empty;

            string url = $"{openWeatherMapApiUrl ?? "https://api.openweathermap.org/data/2.5"}/weather?id={cityId}&units=imperial&appid={openWeatherMapApiKey ?? string.Empty}";

            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                var sendTask = CommonResources.httpClient.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                sendTask.Wait();

                if (sendTask.Result.IsSuccessStatusCode)
                {
                    var readTask = sendTask.Result.Content.ReadAsStringAsync();
                    readTask.Wait();

                    forecastJson = readTask.Result;
                }
                sendTask.Result.Dispose();
            }

            return forecastJson;
        }
    }
}
