/*
 * Holds one process-wide HttpClient shared by the mail and weather requests.
 */
using System.Net.Http;

namespace Middleware.Common
{
    public class CommonResources
    {
        public static HttpClient httpClient = new HttpClient();
    }
}
