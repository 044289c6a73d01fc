/*
 * Runs CafeCurveClient as a separate process for each job and checks what it leaves behind: the
 * output, the files in the StandInMachine's folder, its sudo log, and what the MiddlewareServer
 * fixture recorded for that machine's Id. One MiddlewareServer is shared by every test in the
 * class, and each test makes its own disposable StandInMachine. Tests queue commands or put files
 * on the server first, then run the client, then read Received(machine.Id). Received holds what
 * the server keeps per machine: heartbeats, metadata, sales, messages and files. The file content
 * comes back as text.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CafeCurve.Tests
{
    /// <summary>Each job of CafeCurveClient, run as a process on a copy of the stand-in machine against the stand-in middleware.</summary>
    public class ClientTests : IClassFixture<MiddlewareServer>
    {
        /// <summary>
        /// This one server is shared by all tests in the class. The exact counts asserted below
        /// only hold because each StandInMachine reports under its own Id.
        /// </summary>
        private readonly MiddlewareServer middleware;

        /// <summary>
        /// xUnit builds the MiddlewareServer once for the class and passes the same instance to
        /// every test's constructor.
        /// </summary>
        public ClientTests(MiddlewareServer middleware)
        {
            this.middleware = middleware;
        }

        [Fact]
        public void NoSwitchShowsHelp()
        {
            using (StandInMachine machine = new StandInMachine(middleware))
            {
                // Run with no arguments gives a switchless command line, which must print the
                // usage text.
                Assert.Contains("Usage: CafeCurveClient [OPTIONS]", machine.Run().Output);
            }
        }

        [Fact]
        public void CertifyPassesOnTheStandInMachineAndWritesItsSettings()
        {
            using (StandInMachine machine = new StandInMachine(middleware))
            {
                string output = machine.Run("/certify").Output;

                // The version and model in these lines are what the machine folder holds; a
                // certification run leaves CertSettings.json in machine.Root.
                Assert.Contains("[PASS] HotUI.exe version found (0.0.51.2).", output);
                Assert.Contains("[PASS] Determined machine model (670).", output);
                Assert.DoesNotContain("[FAIL]", output);
                Assert.Contains("Certification status: PASS.", output);
                JObject settings = JObject.Parse(File.ReadAllText(Path.Combine(machine.Root, "CertSettings.json")));
                Assert.Equal("202", (string)settings["Beverages"][1]["Cup2Dex"]);
            }
        }

        [Fact]
        public void CertifyFailsOnAMissingOrBrokenFile()
        {
            using (StandInMachine machine = new StandInMachine(middleware))
            {
                // Breaks three inputs at once: removes decounters.csv, cuts products.csv to a
                // header and one two-column row, and writes a daily actions line whose first field
                // is not a date.
                File.Delete(machine.FilePath("decounters.csv"));
                File.WriteAllText(machine.FilePath("670/products.csv"), "idx,dex\n1,11\n");
                File.WriteAllText(machine.FilePath("dailyActions.csv"), "yesterday,2,111111\n");

                string output = machine.Run("/certify").Output;

                Assert.Contains("[FAIL] Decounters file found.", output);
                Assert.Contains("[FAIL] Daily actions file parsable.", output);
                Assert.Contains("[FAIL] File products.csv parsable.", output);
                Assert.Contains("[PASS] File vars.csv parsable.", output);
                // The total is 4 while only three failures are named above, so one more check
                // fails and is counted without being asserted by name.
                Assert.Contains("Certification status: FAIL (4 failures).", output);
            }
        }

        [Fact]
        public void PingReachesTheMiddleware()
        {
            using (StandInMachine machine = new StandInMachine(middleware))
            {
                Assert.Contains("Ping successful: True", machine.Run("/ping").Output);
            }
        }

        [Theory]
        [InlineData("HardReboot", "sudo", "/sbin/reboot")]
        [InlineData("SoftReboot", "file", "cmd.reboot")]
        [InlineData("OpenServiceMenu", "file", "cmd.service")]
        [InlineData("CloseServiceMenu", "removed", "cmd.service")]
        [InlineData("CloseServiceMenuForce", "sudo", "pkill -f 'HotService'")]
        [InlineData("ForceAllClosed", "sudo", "pkill -f 'FlexManager'")]
        [InlineData("ResetBrewerWasteDecounter", "decounter", "decounterBrewerWaste,500,500")]
        [InlineData("ResetPaperRollDecounter", "decounter", "decounterPaperRoll,1000,1000")]
        [InlineData("ResetWaterFilterDecounter", "decounter", "decounterWaterfilter,10000,10000")]
        [InlineData("SendDecounters", "uploaded", "decounters.csv")]
        [InlineData("SyncSettings", "uploaded", "CafeCurveSettings.json")]
        [InlineData("Dance", "log", "Unknown command Dance received")]
        public void HeartbeatCarriesOutTheQueuedCommandOnce(string command, string effect, string expected)
        {
            using (StandInMachine machine = new StandInMachine(middleware))
            {
                // cmd.service is created before every command, so the CloseServiceMenu case can
                // see it removed; the other cases ignore it.
                File.WriteAllText(machine.FilePath("public/cmd.service"), string.Empty);
                // The command is queued before the heartbeat; the server hands it out in the first
                // heartbeat's payload and dequeues it.
                middleware.Queue(machine.Id, command);

                string output = machine.Run("/heartbeat").Output;

                switch (effect)
                {
                    case "sudo":
                        Assert.Contains("Executing bash command as root: " + expected, output);
                        // The single quotes are stripped from both the filter and the expected
                        // text. The check therefore matches a logged command that lacks them.
                        Assert.Contains(expected.Replace("'", string.Empty), machine.SudoLog(expected.Replace("'", string.Empty)));
                        break;
                    case "file":
                        Assert.True(File.Exists(machine.FilePath("public/" + expected)));
                        break;
                    case "removed":
                        Assert.False(File.Exists(machine.FilePath("public/" + expected)));
                        break;
                    case "decounter":
                        Assert.Contains(expected, File.ReadAllText(machine.FilePath("decounters.csv")));
                        // A decounter reset must change the local decounters.csv and also upload
                        // it, so the server's copy of that file holds the same line.
                        Assert.Contains(expected, (string)middleware.Received(machine.Id)["files"].Single(x => (string)x["filename"] == "decounters.csv")["content"]);
                        break;
                    case "uploaded":
                        Assert.Contains(middleware.Received(machine.Id)["files"], x => (string)x["filename"] == expected);
                        break;
                    default:
                        Assert.Contains("ERROR CafeCurveClient.Toolset " + expected, output);
                        break;
                }

                // A second heartbeat must carry no payload, which shows the command was taken from
                // the queue once and not repeated.
                Assert.DoesNotContain("Heartbeat contained payload", machine.Run("/heartbeat").Output);
                // Two runs mean two heartbeats recorded for this machine.
                Assert.Equal(2, (int)middleware.Received(machine.Id)["heartbeats"]);
            }
        }

        [Fact]
        public void HeartbeatAbortsWhenTheClocksDiffer()
        {
            // A separate server is used here so the shared fixture keeps a true clock. Its
            // heartbeat reports a server time 30 minutes ahead, which is over the 15-minute limit
            // the client prints.
            using (MiddlewareServer late = MiddlewareServer.WithClockOffset(30))
            using (StandInMachine machine = new StandInMachine(late))
            {
                late.Queue(machine.Id, "SoftReboot");

                (int exitCode, string output) = machine.Run("/heartbeat");

                Assert.NotEqual(0, exitCode);
                Assert.Contains("The clock deviation between this equipment and the equipment API server is greater than 15 minutes", output);
                // The queued SoftReboot must not be carried out once the clock check aborts the
                // run.
                Assert.False(File.Exists(machine.FilePath("public/cmd.reboot")));
            }
        }

        [Fact]
        public void MetadataIsSentOnceWhileUnchanged()
        {
            using (StandInMachine machine = new StandInMachine(middleware))
            {
                machine.Run("/metadata");
                machine.Run("/metadata");

                // Single holds only if the second run sent no metadata, because nothing changed
                // between the runs.
                JToken metadata = middleware.Received(machine.Id)["metadata"].Single();
                Assert.Equal("987654321", (string)metadata["TeamViewerId"]);
                Assert.Equal("0.0.51.2", (string)metadata["Version"]);
                Assert.Equal("0.0.43.0", (string)metadata["Version2"]);
                Assert.Equal("2.14.0", (string)metadata["Version3"]);
            }
        }

        [Fact]
        public void SalesSendsEachFinalizedVendOnce()
        {
            using (StandInMachine machine = new StandInMachine(middleware))
            {
                File.WriteAllText(machine.FilePath("cafecurve/History.xml"), "not xml"); // read as no history
                machine.Run("/sales");
                machine.Run("/sales");

                // Each sales post is one list, so the posted lists are flattened. Two runs giving
                // two sales in all means the second run sent none again.
                JToken[] sales = middleware.Received(machine.Id)["sales"].SelectMany(x => x).ToArray();
                Assert.Equal(2, sales.Length);
                Assert.Equal("8oz Coffee", (string)sales[0]["SaleItems"][0]["ProductName"]);
                Assert.Equal(1.5m, (decimal)sales[0]["GrandTotal"]);
                Assert.Equal("12oz Cafe Mocha", (string)sales[1]["SaleItems"][0]["ProductName"]);
                Assert.Equal("2", (string)sales[1]["SaleItems"][0]["ProductCode"]);
                Assert.Equal(2.75m, (decimal)sales[1]["GrandTotal"]);
                Assert.Equal("20261201140005", (string)sales[0]["TransactionId"]);
            }
        }

        [Fact]
        public void DailyActionsAreUploadedThenAppended()
        {
            using (StandInMachine machine = new StandInMachine(middleware))
            {
                machine.Run("/dailyactions");
                // One new line is appended between the first and second runs; the third run sees
                // no change.
                File.AppendAllText(machine.FilePath("dailyActions.csv"), "2026-12-04,5,000111\n");
                machine.Run("/dailyactions");
                machine.Run("/dailyactions");
                File.Delete(machine.FilePath("cafecurve/History.xml"));
                File.WriteAllText(machine.FilePath("dailyActions.csv"), string.Empty);
                // With the history gone and the source empty, the job must still exit with code 0.
                Assert.Equal(0, machine.Run("/dailyactions").ExitCode);

                string content = (string)middleware.Received(machine.Id)["files"].Single(x => (string)x["filename"] == "DailyActions.json")["content"];
                // Each of the four dates appears once, so the appends after the first upload
                // repeated nothing.
                Assert.Equal("\"12/01/2026\": \"111111\",\n\"12/02/2026\": \"101010\",\n\"12/03/2026\": \"110000\",\n\"12/04/2026\": \"000111\",\n", content);
            }
        }

        [Fact]
        public void DecountersAreUploaded()
        {
            using (StandInMachine machine = new StandInMachine(middleware))
            {
                machine.Run("/decounters");

                JToken file = middleware.Received(machine.Id)["files"].Single(x => (string)x["filename"] == "decounters.csv");
                Assert.Equal(File.ReadAllText(machine.FilePath("decounters.csv")), (string)file["content"]);
            }
        }

        [Fact]
        public void AlertsSendAMessageForEachDecounterUnderItsPercentage()
        {
            using (StandInMachine machine = new StandInMachine(middleware))
            {
                machine.Run("/alerts");

                JToken message = middleware.Received(machine.Id)["messages"].Single();
                Assert.Equal("DecounterLow", (string)message["Subject"]);
                Assert.Equal("Decounter PaperRoll is 8.00% full.", (string)message["Body"]);
            }
        }

        [Fact]
        public void SyncSettingsUploadsLocalSettingsThenAppliesNewerOnesFromTheMiddleware()
        {
            using (StandInMachine machine = new StandInMachine(middleware))
            {
                machine.Run("/syncsettings");
                // The first sync finds nothing on the server and uploads the local settings as
                // CafeCurveSettings.json.
                JObject settings = JObject.Parse((string)middleware.Received(machine.Id)["files"].Single(x => (string)x["filename"] == "CafeCurveSettings.json")["content"]);
                Assert.Equal(1.50m, (decimal)settings["Beverages"][0]["Cup1Price"]);

                settings["Beverages"][0]["Cup1Price"] = 1.75m;
                settings["TimeZoneName"] = "America/New_York";
                // Waits over a second so the file put next gets a LastUpdated clearly later than
                // the local settings' timestamp.
                Thread.Sleep(1100);
                // PutFile replaces the server's file of that name under the same GUID, so the
                // client sees a newer version of the file it uploaded.
                middleware.PutFile(machine.Id, "CafeCurveSettings.json", settings.ToString());
                string output = machine.Run("/syncsettings").Output;

                Assert.Contains("Remote settings has a newer timestamp than local settings.", output);
                // The second line of products.csv is the Coffee row; its first price must now be
                // the edited value.
                Assert.StartsWith("1,11,Coffee,1.75,2.00,", File.ReadAllLines(machine.FilePath("670/products.csv"))[1]);
                // The old row, with the original price, must remain in the backup copy.
                Assert.Contains("1,11,Coffee,1.50,2.00,", File.ReadAllText(machine.FilePath("cafecurve/backups/products.csv")));
                // The time zone change goes through sudo, and the client also requests a soft
                // reboot and sends a message.
                Assert.Contains("sudo timedatectl set-timezone America/New_York", machine.SudoLog("timedatectl"));
                Assert.True(File.Exists(machine.FilePath("public/cmd.reboot")));
                Assert.Contains(middleware.Received(machine.Id)["messages"], x => (string)x["Body"] == "Settings changes made in FMS were downloaded to the the equipment.");
            }
        }

        [Theory]
        [InlineData("/servicemenu", "cmd.service")]
        [InlineData("/softreboot", "cmd.reboot")]
        public void ServiceMenuAndSoftRebootAreRequestedThroughThePublicFolder(string option, string file)
        {
            using (StandInMachine machine = new StandInMachine(middleware))
            {
                machine.Run(option);

                Assert.True(File.Exists(machine.FilePath("public/" + file)));
            }
        }

        [Fact]
        public void HardRebootReachesTheSudoStandIn()
        {
            using (StandInMachine machine = new StandInMachine(middleware))
            {
                machine.Run("/hardreboot");

                // Filtering the sudo log by the command returns exactly that one line.
                Assert.Equal("/sbin/reboot\n", machine.SudoLog("/sbin/reboot"));
                Assert.Contains(middleware.Received(machine.Id)["messages"], x => (string)x["Subject"] == "HardReboot");
            }
        }

        [Fact]
        public void AutoDoesEveryJobThatIsDue()
        {
            using (StandInMachine machine = new StandInMachine(middleware))
            {
                machine.Run("/auto");

                JObject received = middleware.Received(machine.Id);
                Assert.Equal(1, (int)received["heartbeats"]);
                Assert.Single(received["metadata"]);
                Assert.Equal(2, received["sales"].SelectMany(x => x).Count());
                // The file names are sorted ordinally so that the comparison does not depend on
                // the order of upload.
                Assert.Equal(new[] { "CafeCurveSettings.json", "DailyActions.json", "decounters.csv" }, received["files"].Select(x => (string)x["filename"]).OrderBy(x => x, StringComparer.Ordinal));
                Assert.Contains(received["messages"], x => (string)x["Subject"] == "DecounterLow");
            }
        }

        [Fact]
        public void StartRestoresTheMachineIdFromHistory()
        {
            using (StandInMachine machine = new StandInMachine(middleware))
            {
                machine.Run("/ping");
                // Replaces the machine ID with another value after a run has recorded the real
                // one.
                File.WriteAllText(machine.FilePath("location.csv"), "idx,value\nID,00000001\n");

                string output = machine.Run("/heartbeat").Output;

                Assert.Contains($"Machine ID successfully changed back to {machine.Id}.", output);
                Assert.Equal($"idx,value\nID,{machine.Id}\n", File.ReadAllText(machine.FilePath("location.csv")));
                // The heartbeat is counted under the restored Id; /ping sends no heartbeat, so the
                // count is 1.
                Assert.Equal(1, (int)middleware.Received(machine.Id)["heartbeats"]);
            }
        }

        [Fact]
        public void StartRefusesAnUncertifiedMachine()
        {
            using (StandInMachine machine = new StandInMachine(middleware))
            {
                // Changing the model in vars.csv to 671 makes the machine uncertified.
                File.WriteAllText(machine.FilePath("vars.csv"), File.ReadAllText(machine.FilePath("vars.csv")).Replace("vmc,670", "vmc,671"));

                (int exitCode, string output) = machine.Run("/ping");

                Assert.NotEqual(0, exitCode);
                Assert.Contains("machine model (671) have not been certified", output);
                // Start refuses before the job runs, so no ping result is printed.
                Assert.DoesNotContain("Ping successful", output);
            }
        }

        [Fact]
        public void StartRefusesATimeZoneOffTheList()
        {
            using (StandInMachine machine = new StandInMachine(middleware))
            {
                // The machine reports a time zone that start must reject before any job runs.
                machine.TimeZone = "Asia/Tokyo";

                string output = machine.Run("/ping").Output;

                Assert.Contains("Equipment time zone (Asia/Tokyo) is not in the approved list", output);
                Assert.DoesNotContain("Ping successful", output);
            }
        }
    }
}
