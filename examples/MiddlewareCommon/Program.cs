// Example of Middleware.Common: calls each job with settings that point at the local servers and stand-ins that
// stubs/setup-servers.sh starts. Run it with SSL_CERT_FILE and HTTPS_PROXY set as the README says.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Extensions.Configuration;
using Middleware.Common;
using Middleware.DataModel.DTO.v2;

// Builds an in-memory configuration with every key under the Middleware.Common section, then calls
// each tool in turn: tax, hash and template first, then geocoding, weather, SMS and mail with that
// configuration, and last the FTPS and SFTP uploads. The async calls are read through .Result, so
// a failed call throws an AggregateException and ends the run before the later steps.
IConfiguration configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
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

decimal tax = TaxTools.CalculateSalesTax(2.75m, 0.0625m, false);
Console.WriteLine($"Sales tax on 2.75 at 6.25%: {tax}");
Console.WriteLine($"MD5 of \"receipt\": {EncryptionTools.GetMd5Hash("receipt")}");
// The tax of 0.17 in the data is 2.75 × 0.0625 = 0.171875 rounded to cents; price 2.75 and the
// literal 2 are what the ifCompare block compares.
Console.WriteLine(new TemplateTools().MergeDataIntoTemplate(
    "Receipt: {{item}} {{sumAsCurrency price tax}}{{#ifCompare price \">\" 2}} (large){{/ifCompare}}", new { item = "12oz Cafe Mocha", price = 2.75, tax = 0.17 }, "$"));

AddressDTO address = new GeographyTools(configuration).ParseAddressAsync("1600 Amphitheatre Pkwy, Mountain View, CA 94043, USA").Result;
Console.WriteLine($"Address: {address.Address1} | {address.City} | {address.StateProvince} | {address.PostalCode} | {address.Country}");

WeatherTools weather = new WeatherTools(configuration);
Console.WriteLine($"Weather by postal code: {weather.GetWeatherJson("SW1A 1AA", "gb")}");
Console.WriteLine($"Weather by city id: {weather.GetWeatherJson(6094817)}");

CommunicationTools communication = new CommunicationTools(configuration);
Console.WriteLine($"SMS sid: {communication.SendSmsAsync("+15550123", "Machine 00001234 is low on cups.").Result}");
Console.WriteLine($"Mail sent: {communication.SendEmailAsync("buyer@cafecurve.test", "machine@cafecurve.test", "Your receipt", "Thank you").Result}");

// The SFTP upload sends this file from disk, whereas the FTPS upload sends bytes held in memory.
string file = Path.GetTempFileName();
File.WriteAllText(file, "sales export");
// Overwrite lets a rerun replace example-receipt.txt already on the server.
Console.WriteLine($"FTPS upload: {FTPSTools.UploadFile("127.0.0.1", "cafecurve", "cafecurve", Encoding.UTF8.GetBytes("receipt"), "example-receipt.txt", remoteFileExistsBehavior: FluentFTP.FtpRemoteExists.Overwrite)}");
Console.WriteLine($"SFTP upload: {SFTPTools.SendSFTPFile("127.0.0.1", 2222, "cafecurve", "cafecurve", file, "example-sales.txt")}");
