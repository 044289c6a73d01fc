using Middleware.DataModel.DTO.v2;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace Middleware.WebService.Client
{
    /// <summary>
    /// Client of the middleware's web API for a machine. Every request carries the user name and password (HTTP Basic).
    /// A failed call returns false, null, an empty list or metadata without a data file GUID, and does not throw.
    /// </summary>
    public class WebServiceClient
    {
        private readonly HttpClient httpClient;

        public WebServiceClient(string uri, string username, string password)
        {
            this.httpClient = new HttpClient { BaseAddress = new Uri(uri.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(30) };
            this.httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password)));
        }

        public bool SendPing()
        {
            return Send(HttpMethod.Get, "api/ping", null) != null;
        }

        /// <summary>
        /// Sends a heartbeat with the local UTC time in sentTime, which the server's UTC time replaces.
        /// </summary>
        /// <returns>The payload (e.g. {"Command":"SoftReboot"}), or null or empty when there is none.</returns>
        public string SendHeartbeat(string machineId, ref DateTime? sentTime)
        {
            HeartbeatResponse response = Send<HeartbeatResponse>(HttpMethod.Post, MachinePath(machineId, "heartbeat"), Json(sentTime));

            if (response == null)
            {
                return null;
            }

            sentTime = response.ServerTime;
            return response.Payload;
        }

        public bool SendMetadata(string machineId, MetadataDTO metadata)
        {
            return Send(HttpMethod.Post, MachinePath(machineId, "metadata"), Json(metadata)) != null;
        }

        public bool SendSales(string machineId, List<SaleDTO> sales)
        {
            return Send(HttpMethod.Post, MachinePath(machineId, "sales"), Json(sales)) != null;
        }

        public bool SendMessage(string machineId, MessageDTO message)
        {
            return Send(HttpMethod.Post, MachinePath(machineId, "messages"), Json(message)) != null;
        }

        /// <summary>
        /// Gets the metadata of the machine's data files of that name; for a file the middleware does not have, one entry
        /// with its filename and no GUID or last update.
        /// </summary>
        public List<DataFileMetadataDTO> GetDataFileMetadata(string machineId, string filename)
        {
            return Send<List<DataFileMetadataDTO>>(HttpMethod.Get, MachinePath(machineId, "datafiles?filename=" + Uri.EscapeDataString(filename)), null) ?? new List<DataFileMetadataDTO>();
        }

        public byte[] GetDataFile(string machineId, Guid dataFileGuid)
        {
            return Send(HttpMethod.Get, MachinePath(machineId, "datafiles/" + dataFileGuid), null);
        }

        /// <summary>
        /// Uploads a file, which replaces the machine's data file of the same name.
        /// </summary>
        /// <returns>The stored file's metadata.</returns>
        public DataFileMetadataDTO SendDataFile(string machineId, FileInfo file)
        {
            byte[] content;

            try
            {
                content = File.ReadAllBytes(file.FullName);
            }
            catch (Exception)
            {
                return new DataFileMetadataDTO { Filename = file.Name };
            }

            return Send<DataFileMetadataDTO>(HttpMethod.Post, MachinePath(machineId, "datafiles?filename=" + Uri.EscapeDataString(file.Name)), new ByteArrayContent(content))
                ?? new DataFileMetadataDTO { Filename = file.Name };
        }

        public bool SendDataFileAppend(string machineId, Guid dataFileGuid, byte[] data)
        {
            return Send(HttpMethod.Post, MachinePath(machineId, "datafiles/" + dataFileGuid + "/append"), new ByteArrayContent(data)) != null;
        }

        private static string MachinePath(string machineId, string path)
        {
            return "api/machines/" + Uri.EscapeDataString(machineId ?? string.Empty) + "/" + path;
        }

        private static HttpContent Json(object body)
        {
            return new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
        }

        private T Send<T>(HttpMethod method, string path, HttpContent content) where T : class
        {
            byte[] response = Send(method, path, content);

            try
            {
                return response == null ? null : JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(response));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <returns>The response body of a successful request, else null.</returns>
        private byte[] Send(HttpMethod method, string path, HttpContent content)
        {
            try
            {
                using (HttpRequestMessage request = new HttpRequestMessage(method, path) { Content = content })
                using (HttpResponseMessage response = this.httpClient.Send(request))
                {
                    return response.IsSuccessStatusCode ? response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult() : null;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private class HeartbeatResponse
        {
            public DateTime? ServerTime { get; set; }
            public string Payload { get; set; }
        }
    }
}
