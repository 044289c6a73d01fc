/*
 * Runs the Middleware.Common tools against local servers and checks what actually arrived. For
 * FTPS and SFTP uploads, the test reads the files back from the servers' home folder. For the
 * weather, SMS, mail and address calls, it asks a local HTTP server what it answered or logged.
 * The tax, template and MD5 helpers are pure functions and are tested directly. Every tool reads
 * its settings from one in-memory configuration.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Text;
using Microsoft.Extensions.Configuration;
using Middleware.Common;
using Middleware.DataModel.DTO.v2;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CafeCurve.Tests
{
    /// <summary>
    /// Middleware.Common's jobs against the servers and stand-ins that stubs/setup-servers.sh starts; the test process
    /// trusts their CA through SSL_CERT_FILE and reaches Twilio and Mailgun through HTTPS_PROXY.
    /// </summary>
    public class MiddlewareCommonTests
    {
        /// <summary>
        /// The upload servers write received files under the "home" folder here, so the test can
        /// read them straight from disk.
        /// </summary>
        private const string Servers = "/tmp/cafecurve-servers";

        /// <summary>
        /// Keys sit under the "Middleware.Common" section with dotted names. The weather URL points
        /// at the local HTTP server on port 8081.
        /// </summary>
        private static readonly IConfiguration Settings = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
        {
            ["Middleware.Common:Twilio.AccountSid"] = "AC0123456789",
            ["Middleware.Common:Twilio.AuthToken"] = "token",
            ["Middleware.Common:Twilio.PhoneNumber"] = "+15550100",
            ["Middleware.Common:MailGun.Domain"] = "mg.cafecurve.test",
            ["Middleware.Common:MailGun.ApiKey"] = "key",
            ["Middleware.Common:GoogleMaps.ApiKey"] = "key",
            ["Middleware.Common:OpenWeatherMap.ApiUrl"] = "http://127.0.0.1:8081",
            ["Middleware.Common:OpenWeatherMap.ApiKey"] = "key"
        }).Build();

        /// <summary>
        /// Fetches every message the local server has recorded so far. Other tests add to the same
        /// list, so callers search it with Contains instead of taking the last entry.
        /// </summary>
        private static JArray MessagesReceived()
        {
            using (HttpClient client = new HttpClient())
            {
                return JArray.Parse(client.GetStringAsync("http://127.0.0.1:8081/messages").Result);
            }
        }

        [Fact]
        public void FtpsUploadsAFileAndBytes()
        {
            // A random name keeps files from different runs apart in the shared home folder.
            string name = Guid.NewGuid().ToString("N");
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "daily report");

            Assert.True(FTPSTools.UploadFile("127.0.0.1", "cafecurve", "cafecurve", file, name + "-file.txt"));
            Assert.True(FTPSTools.UploadFile("127.0.0.1", "cafecurve", "cafecurve", Encoding.UTF8.GetBytes("receipt"), name + "-bytes.txt"));

            Assert.Equal("daily report", File.ReadAllText(Path.Combine(Servers, "home", name + "-file.txt")));
            Assert.Equal("receipt", File.ReadAllText(Path.Combine(Servers, "home", name + "-bytes.txt")));
            // After both uploads, no established connection to port 21 may be left open, so the
            // uploader must close its connection each time.
            Assert.DoesNotContain(IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections(), x => x.RemoteEndPoint.Port == 21 && x.State == TcpState.Established);
        }

        [Fact]
        public void FtpsUploadThatFailsRetriesAndReturnsFalse()
        {
            Stopwatch watch = Stopwatch.StartNew();

            // The wrong password makes every try fail. Two tries are allowed, and the call must
            // then return false instead of throwing.
            Assert.False(FTPSTools.UploadFile("127.0.0.1", "cafecurve", "wrong", Encoding.UTF8.GetBytes("receipt"), "refused.txt", maxTries: 2));

            // The elapsed time must be at least 2 × 15 s = 30 s.
            Assert.True(watch.Elapsed.TotalSeconds >= 30, "two tries, each followed by its 15 s pause");
            Assert.False(File.Exists(Path.Combine(Servers, "home", "refused.txt")));
        }

        [Fact]
        public void SftpSendsAFile()
        {
            // The remote path is an absolute path inside the servers' home folder, so the test can
            // read the upload straight from disk.
            string remote = Path.Combine(Servers, "home", Guid.NewGuid().ToString("N") + ".txt");
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "sales export");

            Assert.True(SFTPTools.SendSFTPFile("127.0.0.1", 2222, "cafecurve", "cafecurve", file, remote));

            Assert.Equal("sales export", File.ReadAllText(remote));

            // a file this process may only read (as root too), and a host name whose key known_hosts does not list
            Assert.True(SFTPTools.SendSFTPFile("127.0.0.1", 2222, "cafecurve", "cafecurve", "/proc/sys/kernel/ostype", remote));
            Assert.Equal(File.ReadAllText("/proc/sys/kernel/ostype"), File.ReadAllText(remote));
            // A single try is allowed. The failed host key check must give false and leave no file
            // behind.
            Assert.False(SFTPTools.SendSFTPFile("localhost", 2222, "cafecurve", "cafecurve", file, remote + ".refused", maxTries: 1));
            Assert.False(File.Exists(remote + ".refused"));
        }

        [Fact]
        public void WeatherIsAskedByPostalCodeOrCityId()
        {
            WeatherTools weather = new WeatherTools(Settings);

            // The postal code is padded with spaces, and the result must still be named "94043".
            Assert.Equal("94043", (string)JObject.Parse(weather.GetWeatherJson(" 94043 ", "us"))["name"]);
            Assert.Equal("SW1", (string)JObject.Parse(weather.GetWeatherJson("SW1A 1AA", "gb"))["name"]);
            Assert.Equal("GB", (string)JObject.Parse(weather.GetWeatherJson("SW1A 1AA", "gb"))["sys"]["country"]);
            // The int overload asks for the weather by city ID, and the answer carries that ID.
            Assert.Equal(6094817, (int)JObject.Parse(weather.GetWeatherJson(6094817))["id"]);
        }

        [Fact]
        public void SmsIsSentThroughTwilio()
        {
            // SendSmsAsync gives back the message SID, which is then used to find this exact
            // message in the server's log.
            string sid = new CommunicationTools(Settings).SendSmsAsync("+15550123", "Machine 00001234 is low on cups.").Result;

            Assert.StartsWith("SM", sid);
            Assert.Contains(MessagesReceived(), x => (string)x["sid"] == sid && (string)x["body"] == "Machine 00001234 is low on cups." && (string)x["to"] == "+15550123");
        }

        [Fact]
        public void MailIsSentThroughMailgun()
        {
            // A fresh GUID in the subject lets the test pick out its own mail from the shared log.
            string subject = "Receipt " + Guid.NewGuid();

            Assert.True(new CommunicationTools(Settings).SendEmailAsync("buyer@cafecurve.test", "machine@cafecurve.test", subject, "Thank you", "<p>Thank you</p>").Result);

            Assert.Contains(MessagesReceived(), x => (string)x["subject"] == subject && (string)x["html"] == "<p>Thank you</p>");
        }

        [Fact]
        public void ParseAddressTurnsAnAddressIntoAnAddressDto()
        {
            AddressDTO address = new GeographyTools(Settings).ParseAddressAsync("1600 Amphitheatre Pkwy, Mountain View, CA 94043, USA").Result;

            // One address line is split into street, city, state, postal code and country.
            Assert.Equal(("1600 Amphitheatre Pkwy", "Mountain View", "CA", "94043", "USA"), (address.Address1, address.City, address.StateProvince, address.PostalCode, address.Country));
        }

        [Fact]
        public void SalesTaxIsRoundedAwayFromZeroWithAMinimumCent()
        {
            // 10.00 × 0.0625 = 0.625, which rounds away from zero to 0.63.
            Assert.Equal(0.63m, TaxTools.CalculateSalesTax(10.00m, 0.0625m, false));
            // With true, the tax is taken as already inside the amount: 10.00 − 10.00 / 1.0625 =
            // 0.588…, which gives 0.59.
            Assert.Equal(0.59m, TaxTools.CalculateSalesTax(10.00m, 0.0625m, true));
            // 0.05 × 0.06 = 0.003 is raised to the minimum of one cent.
            Assert.Equal(0.01m, TaxTools.CalculateSalesTax(0.05m, 0.06m, false));
            // A rate of 1.00 gives 0.00 rather than 10.00.
            Assert.Equal(0.00m, TaxTools.CalculateSalesTax(10.00m, 1.00m, false));
            // A zero amount gives zero tax; the one-cent minimum does not apply.
            Assert.Equal(0.00m, TaxTools.CalculateSalesTax(0.00m, 0.06m, false));
        }

        [Fact]
        public void IfCompareComparesStringsByLengthOrEqualityAndNumbersByValue()
        {
            var data = new { longer = "abc", shorter = "ab", five = 5, more = 7.5 };
            // The doubled braces in the interpolated string come out as single "{{" and "}}". The
            // template prints "yes" when the comparison holds and "no" otherwise. "$" is the
            // currency symbol that sumAsCurrency puts in front of its result.
            Func<string, string, string, string> merge = (left, op, right) => new TemplateTools().MergeDataIntoTemplate($"{{{{#ifCompare {left} \"{op}\" {right}}}}}yes{{{{else}}}}no{{{{/ifCompare}}}}", data, "$");

            // Strings are compared by length, "abc" (3) against "ab" (2), so "=" and "==" are
            // false even though no string is empty. Numbers are compared by value, 5 against 7.5.
            // "=" matches "==", and "!=" matches "<>".
            foreach ((string op, string strings, string numbers) in new[] { (">", "yes", "no"), ("<", "no", "yes"), ("=", "no", "no"), ("==", "no", "no"), ("!=", "yes", "yes"), ("<>", "yes", "yes") })
            {
                Assert.Equal(strings, merge("longer", op, "shorter"));
                Assert.Equal(numbers, merge("five", op, "more"));
            }

            // With a quoted literal, "==" compares the text itself.
            Assert.Equal("yes", merge("longer", "==", "\"abc\""));
            Assert.Equal("yes", merge("five", "=", "5"));
            // The data may also be a JObject. Both values have two digits, so "yes" shows that
            // JSON numbers are compared by value, not by length.
            Assert.Equal("yes", new TemplateTools().MergeDataIntoTemplate("{{#ifCompare total \">\" limit}}yes{{else}}no{{/ifCompare}}", JObject.Parse("{\"total\": 25, \"limit\": 19}"), "$"));
        }

        [Fact]
        public void TemplateHelpersReportTheirArgumentErrors()
        {
            var data = new { price = 1.25, tax = 0.1 };
            Func<string, string> merge = template => new TemplateTools().MergeDataIntoTemplate(template, data, "$");

            // When an argument is wrong, the whole output is replaced by "helper:message". The
            // index in the message shows which argument was missing.
            Assert.Equal("ifCompare:Wrong number of arguments", merge("{{#ifCompare price \">\"}}yes{{/ifCompare}}"));
            Assert.Equal("ifCompare:args[0] undefined", merge("{{#ifCompare missing \">\" tax}}yes{{/ifCompare}}"));
            Assert.Equal("ifCompare:args[1] undefined", merge("{{#ifCompare price missing tax}}yes{{/ifCompare}}"));
            Assert.Equal("ifCompare:args[2] undefined", merge("{{#ifCompare price \">\" missing}}yes{{/ifCompare}}"));
            // 1.25 + 0.1 = 1.35, formatted with the "$" given to MergeDataIntoTemplate.
            Assert.Equal("$1.35", merge("{{sumAsCurrency price tax}}"));
            Assert.Equal("sumAsCurrency:args[0] undefined", merge("{{sumAsCurrency missing tax}}"));
        }

        [Fact]
        public void Md5HashesAreHexadecimal()
        {
            // The string overload returns lowercase hex, and the byte overload returns uppercase
            // hex of the same hash.
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", EncryptionTools.GetMd5Hash("abc"));
            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", EncryptionTools.GetMd5Hash(Encoding.ASCII.GetBytes("abc")));
        }
    }
}
