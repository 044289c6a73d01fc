/*
 * Checks that every WebServiceClient call reports failure by returning false, null or empty
 * instead of throwing, when the password is wrong and when nothing listens on the port. The class
 * fixture starts one middleware process for the whole class, and the wrong-password case uses it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Middleware.DataModel.DTO.v2;
using Middleware.WebService.Client;
using Xunit;

namespace CafeCurve.Tests
{
    public class WebServiceClientTests : IClassFixture<MiddlewareServer>
    {
        private readonly MiddlewareServer middleware;

        public WebServiceClientTests(MiddlewareServer middleware)
        {
            this.middleware = middleware;
        }

        [Theory]
        [InlineData("wrong password")]
        [InlineData("no server")]
        public void AFailedCallReturnsFalseNullOrEmptyAndDoesNotThrow(string failure)
        {
            WebServiceClient client = failure == "no server"
                ? new WebServiceClient($"http://127.0.0.1:{Repo.FreePort()}", "machine", "cafecurve")
                : new WebServiceClient($"http://127.0.0.1:{middleware.Port}", "machine", "wrong");
            // Passed by reference to SendHeartbeat, which must leave it unchanged when the call
            // fails.
            DateTime? sentTime = new DateTime(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc);
            string file = Path.GetTempFileName();

            Assert.False(client.SendPing());
            Assert.Null(client.SendHeartbeat("00001234", ref sentTime));
            Assert.Equal(new DateTime(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc), sentTime);
            Assert.False(client.SendMetadata("00001234", new MetadataDTO()));
            Assert.False(client.SendSales("00001234", new List<SaleDTO> { new SaleDTO() }));
            Assert.False(client.SendMessage("00001234", new MessageDTO()));
            Assert.Empty(client.GetDataFileMetadata("00001234", "CafeCurveSettings.json"));
            Assert.Null(client.GetDataFile("00001234", Guid.NewGuid()));
            // SendDataFile still returns an object, but with no DataFileGuid.
            Assert.Null(client.SendDataFile("00001234", new FileInfo(file)).DataFileGuid);
            Assert.False(client.SendDataFileAppend("00001234", Guid.NewGuid(), new byte[] { 1 }));
            File.Delete(file);
        }
    }
}
