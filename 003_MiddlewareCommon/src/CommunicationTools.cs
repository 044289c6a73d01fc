/*
 * Sends SMS through Twilio and email through Mailgun's HTTP API, using credentials read once in
 * the constructor from the Middleware.Common configuration section. The constructor must succeed
 * before either send method can be used. It throws on the first of the five keys that is missing
 * or empty, so a half-configured instance never exists. SMS goes through the Twilio library, while
 * email is built as a multipart form and posted with the HttpClient shared through
 * CommonResources.
 */
using Microsoft.Extensions.Configuration;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Twilio;

namespace Middleware.Common
{
    public class CommunicationTools
    {
        /// <summary>
        /// Credentials filled by the constructor; once it returns, each holds a non-empty value.
        /// </summary>
        string twilioAccountSid = string.Empty;
        string twilioAuthToken = string.Empty;
        string twilioPhoneNumber = string.Empty;
        string mailGunDomain = string.Empty;
        string mailGunApiKey = string.Empty;

        public CommunicationTools(IConfiguration configuration)
        {
            IConfigurationSection section = configuration.GetSection("Middleware.Common");
            if (section != null)
            {
                twilioAccountSid = section["Twilio.AccountSid"];
                twilioAuthToken = section["Twilio.AuthToken"];
                twilioPhoneNumber = section["Twilio.PhoneNumber"];
                mailGunDomain = section["MailGun.Domain"];
                mailGunApiKey = section["MailGun.ApiKey"];

                // Checks run in field order, so only the first missing key is reported even when
                // several are absent.
                if (string.IsNullOrEmpty(twilioAccountSid)) { throw new Exception("Twilio.AccountSid key not present or empty in Middleware.Common section of configuration file."); }
                if (string.IsNullOrEmpty(twilioAuthToken)) { throw new Exception("Twilio.AuthToken key not present or empty in Middleware.Common section of configuration file."); }
                if (string.IsNullOrEmpty(twilioPhoneNumber)) { throw new Exception("Twilio.PhoneNumber key not present or empty in Middleware.Common section of configuration file."); }
                if (string.IsNullOrEmpty(mailGunDomain)) { throw new Exception("MailGun.Domain key not present or empty in Middleware.Common section of configuration file."); }
                if (string.IsNullOrEmpty(mailGunApiKey)) { throw new Exception("MailGun.ApiKey key not present or empty in Middleware.Common section of configuration file."); }
            }
            else
            {
                throw new Exception("Unable to read configuration: Middleware.Common section not present in configuration file.");
            }
        }

        public async Task<string> SendSmsAsync(string phoneNumber, string messageBody)
        {
            string SID = string.Empty;

            // TwilioClient.Init sets the library's process-wide credentials, so they are applied
            // again on every send rather than held per instance.
            TwilioClient.Init(twilioAccountSid, twilioAuthToken);

            var from = new Twilio.Types.PhoneNumber(twilioPhoneNumber);

            var to = new Twilio.Types.PhoneNumber(phoneNumber);

            // Returns the created message resource, whose Sid identifies the message and becomes
            // the result. Failures from Twilio surface as exceptions, not as an empty string.
            var result = await Twilio.Rest.Api.V2010.Account.MessageResource.CreateAsync(to, from: from, body: messageBody);

            SID = result.Sid;

            return SID;
        }

        /// <summary>
        /// Returns true only for a 2xx reply from Mailgun and false for any other status; network
        /// errors thrown by SendAsync propagate to the caller.
        /// </summary>
        public async Task<bool> SendEmailAsync(string toEmail, string fromEmail, string subject, string text, string? html = null, ByteArrayContent? attachment = null)
        {
            bool success = false;

            string url = $"https://api.mailgun.net/v3/{mailGunDomain ?? string.Empty}/messages";
            string apikey = mailGunApiKey ?? string.Empty;


            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, url))
            {
                // Mailgun uses HTTP Basic auth with the fixed user name "api" and the API key as
                // password, so the header carries "api:<key>" in Base64.
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes(string.Format("{0}:{1}", "api", apikey))));

                MultipartFormDataContent form = new MultipartFormDataContent();

                form.Add(new StringContent(toEmail), "to");
                form.Add(new StringContent(fromEmail), "from");
                form.Add(new StringContent(subject), "subject");
                form.Add(new StringContent(text), "text");
                // The html part is added only when non-empty, so plain-text mail carries just the
                // text field.
                if (!string.IsNullOrEmpty(html)) { form.Add(new StringContent(html!), "html"); }
                if (attachment != null) { form.Add(attachment); }

                // Disposing the request at the end of the using block also disposes this form and
                // its parts.
                request.Content = form;

                using (HttpResponseMessage response = await CommonResources.httpClient.SendAsync(request, HttpCompletionOption.ResponseContentRead))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        success = true;
                    }
                }
            }

            return success;
        }
    }
}
