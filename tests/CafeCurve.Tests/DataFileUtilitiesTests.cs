/*
 * Checks that DataFileUtilities reads and writes the machine's CSV, log and XML files. Each test
 * works on its own temporary copy of the machine files. Reading must give the same result twice,
 * and writing must change only the mapped fields, back up each file it rewrites first and read
 * back to equal settings. The tests also check the validation attributes on the settings entities
 * by running the DataAnnotations Validator over single objects.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Text;
using CafeCurveTools;
using CafeCurveTools.Entities;
using Newtonsoft.Json;
using Xunit;

namespace CafeCurve.Tests
{
    public sealed class DataFileUtilitiesTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own fresh temporary
        /// folder with a full copy of the machine files, and edits made by one test never reach
        /// another.
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory("cafecurve-files-").FullName;

        public DataFileUtilitiesTests()
        {
            Repo.Copy(Path.Combine(Repo.Root, "stubs", "machine"), dir);
        }

        /// <summary>
        /// Any path containing "backup" is left out, so the copies that WriteSettings puts in the
        /// backups folder are never read back as live settings files or written over.
        /// </summary>
        private List<FileInfo> SettingsFiles => Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Where(x => !x.Contains("backup")).Select(x => new FileInfo(x)).ToList();

        private string Text(string name) => File.ReadAllText(Path.Combine(dir, name));

        public void Dispose()
        {
            // Deletes recursively, which also removes any backups folder a test created.
            Directory.Delete(dir, true);
        }

        [Fact]
        public void IdxValuesAndQuantityItemsReadAndBuildTheSameCsv()
        {
            // The test only reaches this assert if reading gives a dictionary with the single key
            // "ID": the expected output holds just the header row and one row.
            Dictionary<string, string> location = DataFileUtilities.GetIdxValues(new FileInfo(Path.Combine(dir, "location.csv")), Encoding.ASCII);
            location["ID"] = "00009999";
            // The built text starts with the "idx,value" header and ends each row with a bare \n.
            Assert.Equal("idx,value\nID,00009999\n", DataFileUtilities.BuildIdxValuesCsvContent(location));

            List<QuantityItem> decounters = DataFileUtilities.GetQuantityItems(new FileInfo(Path.Combine(dir, "decounters.csv")), Encoding.ASCII);
            Assert.Equal(8m, decounters[1].PercentageRemaining);
            // The rebuilt text must equal the file byte for byte, so every number must come out in
            // the same format it was read in.
            Assert.Equal(Text("decounters.csv"), DataFileUtilities.BuildQuantityItemsCsvContent(decounters));
        }

        [Fact]
        public void DailyActionsKeepTheirLineNumbersAndFlagOrder()
        {
            string file = Path.Combine(dir, "dailyActions.csv");
            // The empty second line is skipped, but it still counts toward the line numbers of the
            // lines after it.
            File.WriteAllText(file, "2026-12-01,2,100000\n\n2026-12-03,4,000001\n");

            List<DailyActionItem> actions = DataFileUtilities.GetDailyActions(new FileInfo(file), Encoding.ASCII);

            // LineNumber is the 1-based position in the file, so the third line keeps 3 even
            // though only two items come back.
            Assert.Equal(new[] { 1, 3 }, actions.Select(x => x.LineNumber));
            Assert.Equal(new DateTime(2026, 12, 3), actions[1].Date);
            Assert.Equal(4, actions[1].Day);
            // The six-character flag field is read by position: a 1 first sets EmptiedSolidWaste,
            // and a 1 last sets CheckedCupInventory.
            Assert.True(actions[0].EmptiedSolidWaste && !actions[0].CheckedCupInventory);
            Assert.True(actions[1].CheckedCupInventory && !actions[1].EmptiedSolidWaste);

            File.WriteAllText(file, "12/01/2026,2,100000\n");
            // Dates must be written year-month-day. A month/day/year date makes the read fail with
            // a FormatException or a type derived from it.
            Assert.ThrowsAny<FormatException>(() => DataFileUtilities.GetDailyActions(new FileInfo(file), Encoding.ASCII));
        }

        [Fact]
        public void SalesLinesAreTheTimeStampedLinesSortedByTime()
        {
            string file = Path.Combine(dir, "debug.log");
            // The log mixes lines with and without time stamps, two lines with the same second,
            // and lines that are out of order.
            File.WriteAllText(file, "2026-12-01 09:00:00 b\nno time stamp\n2026-12-01 08:00:00 \x02sell;101;150\n2026-12-01 09:00:00 c\n2026-12-01 08:00:01 LoadForm: finalize\n");

            List<KeyValuePair<DateTime, string>> lines = DataFileUtilities.GetSalesLines(new FileInfo(file));

            // Lines without a time stamp are dropped and the rest are sorted by time. "b" and "c"
            // share a second and stay in file order, so the sort must be stable. Each value is the
            // text after the stamp and its space.
            Assert.Equal(new[] { "\x02sell;101;150", "LoadForm: finalize", "b", "c" }, lines.Select(x => x.Value));
            // The key is the parsed time stamp, to the second.
            Assert.Equal(new DateTime(2026, 12, 1, 8, 0, 1), lines[1].Key);
        }

        [Fact]
        public void LanguageStringsAndUserSettingsAreReadFromXml()
        {
            // Language strings are parsed from XML text, not from a file, and looked up by key.
            Assert.Equal("Thank you", DataFileUtilities.GetLanguageStrings(Text("670/english.xml"))["thanks"]);

            UserSettings userSettings = DataFileUtilities.GetUserSettings(new FileInfo(Path.Combine(dir, "cafecurve/UserSettings.xml")), Encoding.UTF8);
            Assert.Equal(10, userSettings.DecounterPaperRollLowPercent);
            Assert.True(userSettings.DoLowDecounterCheck);
        }

        [Fact]
        public void ReadSettingsMapsTheMachineFiles()
        {
            CafeCurveSettings settings = DataFileUtilities.ReadSettings(SettingsFiles);

            Beverage mocha = settings.Beverages[1];
            // The name keeps its literal backslash-n; reading does not turn it into a line break.
            Assert.Equal(("Cafe\\nMocha", "12", "102", "202", 2.25m, 2.75m, 2, true, true), (mocha.Name, mocha.SelectionCode, mocha.Cup1Dex, mocha.Cup2Dex, mocha.Cup1Price, mocha.Cup2Price, mocha.DisplayOrder, mocha.SelectionEnabled, mocha.FreeVend));
            Assert.True(mocha.AllowCondiment3 && !mocha.AllowCondiment4);
            Assert.False(settings.Beverages[2].Cup2Enabled || settings.Beverages[2].SelectionEnabled);
            Assert.Equal(("Chocolate", 2, 8.0m, 9.6m), (settings.Ingredients[1].Name, settings.Ingredients[1].CondimentDetails.CondimentNumber, settings.Ingredients[1].CondimentDetails.ConversionFactor, settings.Ingredients[1].CondimentDetails.Grams3));
            Assert.Equal((8, 75m, 12, 100m), (settings.Cup1.Ounces, settings.Cup1.FillPercent, settings.Cup2.Ounces, settings.Cup2.FillPercent));
            Assert.True(settings.AutoClean && settings.FreeVend.Enabled && settings.FreeVend.Days.Friday && !settings.FreeVend.Days.Saturday);
            Assert.Equal("07:00", settings.FreeVend.TimeSlot1.Start);
            Assert.Equal("08:00", settings.MachineDisable.Sunday.End);
            Assert.Equal(("Cafe Curve Vending", "555-0100"), (settings.Operator.Name, settings.Operator.PhoneNumber));
            Assert.Equal((CafeCurveTools.Enums.CupStationLightBehavior.Flash, 92, 0.25m), (settings.SetCupLight, settings.SetTemperature, settings.MinC4StepTime));
            Assert.Equal("06:00", settings.TimedEvents.Single(x => x.Name == "autoTime1").CurrentValue);
            Assert.Equal(20, settings.Transmission.DecounterBrewerWasteLowPercent);
            // The time zone name comes from the local time zone of the process, not from the
            // machine files.
            Assert.Equal(TimeZoneInfo.Local.Id, settings.TimeZoneName);
            // Reading the same files twice must give identical JSON, so reading neither changes
            // the files nor depends on earlier state.
            Assert.Equal(JsonConvert.SerializeObject(settings), JsonConvert.SerializeObject(DataFileUtilities.ReadSettings(SettingsFiles)));
        }

        [Fact]
        public void ReadSettingsLeavesTheSettingsOfAbsentFilesAtTheirDefaults()
        {
            // The first file is in a folder that does not exist. ReadSettings must skip it without
            // throwing, and every setting no file supplies keeps its entity default.
            CafeCurveSettings settings = DataFileUtilities.ReadSettings(new List<FileInfo> { new FileInfo(Path.Combine(dir, "gone", "vars.csv")), new FileInfo(Path.Combine(dir, "vmc.csv")) });

            Assert.Null(settings.Operator.Name);
            Assert.Empty(settings.Beverages);
            // The defaults show through here: TimeSlot1 starts at "12:00" and Cup2 holds 12
            // ounces.
            Assert.Equal("12:00", settings.FreeVend.TimeSlot1.Start);
            Assert.Equal(12, settings.Cup2.Ounces);
        }

        [Fact]
        public void WriteSettingsChangesOnlyTheMappedFieldsAfterABackup()
        {
            // The original text of both files is kept so the test can later show what changed and
            // what did not.
            string products = Text("670/products.csv");
            string condiments = Text("670/condiments.csv");
            CafeCurveSettings settings = DataFileUtilities.ReadSettings(SettingsFiles);
            settings.Beverages[0].Cup1Price = 1.65m;
            // Beverages[1] is written to the selection02 keys in vars.csv, so the beverage index
            // plus one, as two digits, picks the row.
            settings.Beverages[1].FreeVend = false;
            settings.FreeVend.Days.Saturday = true;
            settings.FreeVend.TimeSlot2 = new TimeSlot { Start = "14:30", End = "15:00" };
            settings.Cup1.FillPercent = 50m;
            settings.TimedEvents[1].CurrentValue = "300";
            settings.Transmission.SendDecountersFrequencyHours = 6;
            DirectoryInfo backups = new DirectoryInfo(Path.Combine(dir, "backups"));

            // WriteSettings copies each file it rewrites into the backups folder before writing
            // it.
            DataFileUtilities.WriteSettings(settings, SettingsFiles, backups);

            // Only the Cup1 price column of the Coffee row changes (1.50 to 1.65). Every other
            // byte of products.csv, line endings included, must stay the same.
            Assert.Equal(products.Replace("1,11,Coffee,1.50,", "1,11,Coffee,1.65,"), Text("670/products.csv"));
            Assert.Contains("selection02FV,0\n", Text("vars.csv"));
            // Saturday is stored as weekDay6, and true is written as 1.
            Assert.Contains("weekDay6,1\n", Text("vars.csv"));
            Assert.Contains("freeTime2,14:30,15:00\n", Text("freeVend.csv"));
            Assert.Contains("cup1Water,200,100\n", Text("levels.csv"));
            // TimedEvents[1] is autoWater1. Only its last column takes the new value; the middle
            // column is kept.
            Assert.Contains("autoWater1,1,300\n", Text("timedEvents.csv"));
            Assert.Contains("<SendDecountersFrequencyHours>6</SendDecountersFrequencyHours>", Text("cafecurve/UserSettings.xml"));
            // No ingredient was changed, so condiments.csv is neither rewritten nor backed up.
            Assert.Equal(condiments, Text("670/condiments.csv"));
            Assert.Equal(products, Text("backups/products.csv"));
            // Exactly the six changed files are backed up. An ordinal sort is used because the
            // order the file system lists files in is not fixed, and it puts "UserSettings.xml"
            // before the lowercase names.
            Assert.Equal(new[] { "UserSettings.xml", "freeVend.csv", "levels.csv", "products.csv", "timedEvents.csv", "vars.csv" }, backups.GetFiles().Select(x => x.Name).OrderBy(x => x, StringComparer.Ordinal));
            // Reading the written files back must give JSON identical to the settings that were
            // written.
            Assert.Equal(JsonConvert.SerializeObject(settings), JsonConvert.SerializeObject(DataFileUtilities.ReadSettings(SettingsFiles)));
        }

        [Fact]
        public void WriteSettingsConvertsGramsBackToStepTimes()
        {
            CafeCurveSettings settings = DataFileUtilities.ReadSettings(SettingsFiles);
            // Only one gram value of the first ingredient is changed.
            settings.Ingredients[0].CondimentDetails.Grams2 = 16.25m;

            DataFileUtilities.WriteSettings(settings, SettingsFiles, new DirectoryInfo(Path.Combine(dir, "backups")));

            // The grams are turned back into a step time in that condiment's row, while the other
            // step columns keep the formatting they were read with.
            Assert.Contains("1,1,1,1,1.50,2.5,2.50,3.00\n", Text("670/condiments.csv"));
        }

        [Theory]
        [InlineData("autoTime1", "25:00", false)]
        [InlineData("autoTime1", "06:30", true)]
        [InlineData("autoWater2", "12a", false)]
        [InlineData("autoBrewerWater1", "1.5", false)]
        [InlineData("autoBrewerWater1", "15", true)]
        [InlineData("cleaning", "any", true)]
        public void TimedEventValuesAreValidatedByName(string name, string value, bool valid)
        {
            TimedEvent timedEvent = new TimedEvent { Name = name, CurrentValue = value };

            // Passing true for the last argument makes the Validator check every property, not
            // just the required ones. Which rule applies depends on the event name: autoTime
            // values must be valid 24-hour times, autoWater and autoBrewerWater values must be
            // whole numbers, and a name such as "cleaning" accepts any text.
            Assert.Equal(valid, Validator.TryValidateObject(timedEvent, new ValidationContext(timedEvent), null, true));
        }

        [Fact]
        public void RangesAndTimeSlotsAreValidated()
        {
            Func<object, bool> valid = x => Validator.TryValidateObject(x, new ValidationContext(x), null, true);

            // FillPercent may be at most 100.
            Assert.False(valid(new Cup { FillPercent = 101m }));
            Assert.True(valid(new Cup { FillPercent = 100m }));
            // DecounterPaperRollLowPercent may be at most 50, so 51 fails.
            Assert.False(valid(new Transmission { DecounterPaperRollLowPercent = 51 }));
            // Hours need two digits, so "7:00" fails.
            Assert.False(valid(new TimeSlot { Start = "7:00", End = "08:00" }));
            // A slot without an End fails.
            Assert.False(valid(new TimeSlot { Start = "07:00" }));
            // An end earlier than the start passes, so a slot may run past midnight.
            Assert.True(valid(new TimeSlot { Start = "23:59", End = "00:00" }));
        }
    }
}
