/*
 * Converts between the vending machine's CSV and XML data files and a CafeCurveSettings object,
 * and also reads other data files such as daily actions and debug sales lines. ReadSettings parses
 * each settings file found in the given list and copies matching rows into a new settings object.
 * WriteSettings goes the other way, editing fields in place through CsvTable so that unmapped rows
 * and columns keep their text. Both directions share the field tables from IdxValueFields,
 * TimeWindowFields and LevelFields, so a key added there is both read and written. All typed CSV
 * reading and writing passes through GetRecords and BuildCsvContent with the same CsvConfig.
 */
using CafeCurveTools.CsvHelperMaps;
using CafeCurveTools.Entities;
using CafeCurveTools.Enums;
using CsvHelper;
using CsvHelper.Configuration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace CafeCurveTools
{
    /// <summary>
    /// Reads and writes the vending machine's data files and maps them to and from CafeCurveSettings.
    /// </summary>
    public class DataFileUtilities
    {
        /// <summary>
        /// File names used only by ReadSettings: canister rows give ingredient names, and
        /// conversion rows turn condiment step times into grams.
        /// </summary>
        private const string CanisterCsv = "canister.csv";
        private const string ConversionTableCsv = "conversiontable.csv";
        /// <summary>
        /// Ordered Monday to Sunday because day number n is looked up at index n - 1, and each
        /// entry must equal a property name on Days and MachineDisableOptions.
        /// </summary>
        private static readonly string[] WeekDays = { "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Sunday" };

        /// <summary>
        /// A new configuration is built on every read, so each reader, writer and parser gets its
        /// own. CsvHelper runs both the file header and the mapped member name through the
        /// lowercasing, so the column case in the files does not matter. Written records end in a
        /// bare line feed.
        /// </summary>
        private static CsvConfiguration CsvConfig
        {
            get
            {
                return new CsvConfiguration(CultureInfo.InvariantCulture)
                {
                    NewLine = "\n",
                    PrepareHeaderForMatch = args => args.Header.ToLowerInvariant()
                };
            }
        }

        #region idx/value and quantity files

        /// <summary>
        /// Turns an idx,value CSV into a lookup. When an idx repeats, the later row overwrites the
        /// earlier one.
        /// </summary>
        public static Dictionary<string, string> GetIdxValues(string csvContent)
        {
            Dictionary<string, string> output = new Dictionary<string, string>();

            foreach (IdxValue item in GetRecords<IdxValue>(csvContent, new IdxValueMap()))
            {
                output[item.Idx] = item.Value;
            }

            return output;
        }

        public static Dictionary<string, string> GetIdxValues(FileInfo idxValuesCsvFile, Encoding encoding)
        {
            return GetIdxValues(File.ReadAllText(idxValuesCsvFile.FullName, encoding));
        }

        /// <summary>
        /// Inverse of GetIdxValues. Rows come out in the dictionary's enumeration order, one
        /// IdxValue per entry.
        /// </summary>
        public static string BuildIdxValuesCsvContent(Dictionary<string, string> idxValues)
        {
            return BuildCsvContent(idxValues.Select(x => new IdxValue { Idx = x.Key, Value = x.Value }), new IdxValueMap());
        }

        public static List<QuantityItem> GetQuantityItems(string csvContent)
        {
            // Each row becomes a QuantityItem through QuantityItemMap. The levels and timed events
            // files are both read this way.
            return GetRecords<QuantityItem>(csvContent, new QuantityItemMap());
        }

        public static List<QuantityItem> GetQuantityItems(FileInfo quantityCsvFile, Encoding encoding)
        {
            return GetQuantityItems(File.ReadAllText(quantityCsvFile.FullName, encoding));
        }

        public static string BuildQuantityItemsCsvContent(List<QuantityItem> quantityItems)
        {
            return BuildCsvContent(quantityItems, new QuantityItemMap());
        }

        #endregion

        #region other data files

        /// <summary>
        /// No class map is passed, so CsvHelper maps columns to properties by name, with case
        /// ignored through CsvConfig.
        /// </summary>
        public static List<CanisterItem> GetCanisterItems(string csvContent)
        {
            return GetRecords<CanisterItem>(csvContent, null);
        }

        /// <summary>
        /// Also mapped by property name, with no class map.
        /// </summary>
        public static List<CategoryItem> GetCategory(string csvContent)
        {
            return GetRecords<CategoryItem>(csvContent, null);
        }

        public static List<Condiment> GetCondiments(string csvContent)
        {
            return GetRecords<Condiment>(csvContent, new CondimentMap());
        }

        public static List<ConversionFactor> GetConversionFactors(string csvContent)
        {
            return GetRecords<ConversionFactor>(csvContent, new ConversionFactorMap());
        }

        public static List<ProductItem> GetProductItems(string csvContent)
        {
            return GetRecords<ProductItem>(csvContent, new ProductItemMap());
        }

        public static List<Selection> GetSelections(string csvContent)
        {
            return GetRecords<Selection>(csvContent, new SelectionMap());
        }

        public static List<TimeWindow> GetSchedule(string csvContent)
        {
            return GetRecords<TimeWindow>(csvContent, new TimeWindowMap());
        }

        /// <summary>
        /// Maps each direct child of the root element to its text, keyed by local name. A repeated
        /// name keeps the last element's text, and XElement.Value joins the text of any nested
        /// elements.
        /// </summary>
        public static Dictionary<string, string> GetLanguageStrings(string xml)
        {
            Dictionary<string, string> output = new Dictionary<string, string>();

            foreach (XElement element in XDocument.Parse(xml).Root.Elements())
            {
                output[element.Name.LocalName] = element.Value;
            }

            return output;
        }

        /// <summary>
        /// The whole file is decoded with the given encoding first, and then XmlSerializer
        /// deserializes it from memory.
        /// </summary>
        public static UserSettings GetUserSettings(FileInfo userSettingsFile, Encoding encoding)
        {
            using (StringReader reader = new StringReader(File.ReadAllText(userSettingsFile.FullName, encoding)))
            {
                return (UserSettings)new XmlSerializer(typeof(UserSettings)).Deserialize(reader);
            }
        }

        /// <summary>
        /// Reads the daily actions file: one line per day, "yyyy-MM-dd,day,flags" with six 0/1 flags.
        /// </summary>
        public static List<DailyActionItem> GetDailyActions(FileInfo dailyActionsFile, Encoding encoding)
        {
            List<DailyActionItem> output = new List<DailyActionItem>();
            // Lines are split and parsed with no header row. Each line needs three comma-separated
            // fields, and the third must hold at least six flag characters.
            string[] lines = File.ReadAllLines(dailyActionsFile.FullName, encoding);

            for (int i = 0; i < lines.Length; i++)
            {
                // Blank lines are skipped but still counted, so LineNumber stays the 1-based
                // position in the file.
                if (string.IsNullOrWhiteSpace(lines[i]))
                {
                    continue;
                }

                string[] fields = lines[i].Split(',');
                string flags = fields[2].Trim();

                // Each flag is true only for the character '1'. For example, the flags 100101 mark
                // emptied solid waste, reset counters and checked cup inventory.
                output.Add(new DailyActionItem
                {
                    LineNumber = i + 1,
                    Date = DateTime.ParseExact(fields[0].Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture),
                    Day = int.Parse(fields[1], CultureInfo.InvariantCulture),
                    EmptiedSolidWaste = flags[0] == '1',
                    EmptiedLiquidWaste = flags[1] == '1',
                    AutoCleaned = flags[2] == '1',
                    ResetCounters = flags[3] == '1',
                    RefilledProducts = flags[4] == '1',
                    CheckedCupInventory = flags[5] == '1'
                });
            }

            return output;
        }

        /// <summary>
        /// Reads the time-stamped lines ("yyyy-MM-dd HH:mm:ss message") of the debug file, sorted by time.
        /// </summary>
        public static List<KeyValuePair<DateTime, string>> GetSalesLines(FileInfo debugFile)
        {
            List<KeyValuePair<DateTime, string>> output = new List<KeyValuePair<DateTime, string>>();

            foreach (string line in File.ReadAllLines(debugFile.FullName))
            {
                DateTime time;
                // A line counts only if its first 19 characters parse exactly as the timestamp.
                // The 20-character minimum leaves room for the separator at index 19, which is
                // dropped.
                if (line.Length >= 20 && DateTime.TryParseExact(line.Substring(0, 19), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out time))
                {
                    // The message starts at index 20, so a line of exactly 20 characters gives an
                    // empty message.
                    output.Add(new KeyValuePair<DateTime, string>(time, line.Substring(20)));
                }
            }

            // OrderBy is stable, so lines stamped with the same second keep their file order.
            return output.OrderBy(x => x.Key).ToList();
        }

        #endregion

        #region settings

        /// <summary>
        /// Reads the settings from the data files in the list, recognised by name. An absent file leaves its settings at their defaults.
        /// </summary>
        public static CafeCurveSettings ReadSettings(List<FileInfo> settingsFiles)
        {
            // The time zone defaults to the local system zone; nothing below reads it from a file.
            CafeCurveSettings settings = new CafeCurveSettings { TimeZoneName = TimeZoneInfo.Local.Id };
            // Only existing files are read, grouped by name with case ignored. If the list holds
            // two files with the same name, the first one's text is used.
            Dictionary<string, string> contents = settingsFiles.Where(x => File.Exists(x.FullName)).GroupBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(x => x.Key, x => File.ReadAllText(x.First().FullName), StringComparer.OrdinalIgnoreCase);
            // Gives null for a file that was not found, and every section below checks for that
            // before parsing.
            Func<string, string> content = name => contents.ContainsKey(name) ? contents[name] : null;
            // The vars and vmc files always get a dictionary, which is empty when the file is
            // absent, so the loop below can index idxValues without checks.
            Dictionary<string, Dictionary<string, string>> idxValues = new[] { CafeCurveFilenames.VarsCsv, CafeCurveFilenames.VmcCsv }
                .ToDictionary(x => x, x => content(x) == null ? new Dictionary<string, string>() : GetIdxValues(content(x)));
            Dictionary<string, string> vars = idxValues[CafeCurveFilenames.VarsCsv];
            string value;

            // Set is called only for keys present in the file, so a missing row keeps the default.
            foreach (var field in IdxValueFields())
            {
                if (idxValues[field.File].TryGetValue(field.Key, out value))
                {
                    field.Set(settings, value);
                }
            }

            Dictionary<string, List<TimeWindow>> schedules = new[] { CafeCurveFilenames.FreeVendCsv, CafeCurveFilenames.DisableMachineCsv }
                .ToDictionary(x => x, x => content(x) == null ? new List<TimeWindow>() : GetSchedule(content(x)));
            foreach (var field in TimeWindowFields())
            {
                // The first schedule row with the matching idx supplies the slot's start and end
                // times.
                TimeWindow window = schedules[field.File].FirstOrDefault(x => x.Idx == field.Idx);
                if (window != null)
                {
                    field.Slot.SetValue(field.Owner(settings), new TimeSlot { Start = window.IniTime, End = window.EndTime });
                }
            }

            // The levels file only sets the fill percent of Cup1 and Cup2; its other rows are
            // ignored here.
            List<QuantityItem> levels = content(CafeCurveFilenames.LevelsCsv) == null ? new List<QuantityItem>() : GetQuantityItems(content(CafeCurveFilenames.LevelsCsv));
            foreach (var level in LevelFields())
            {
                QuantityItem item = levels.FirstOrDefault(x => x.Idx == level.Idx);
                if (item != null)
                {
                    // WriteSettings turns this percentage back into actualQuantity, using the
                    // row's maxQuantity.
                    level.Cup(settings).FillPercent = item.PercentageRemaining;
                }
            }

            // The timed events replace the list entirely, in file row order. Name, current value
            // and max value come from idx, actualQuantity and maxQuantity.
            if (content(CafeCurveFilenames.TimedEventsCsv) != null)
            {
                settings.TimedEvents = GetQuantityItems(content(CafeCurveFilenames.TimedEventsCsv))
                    .Select(x => new TimedEvent { Name = x.Idx, CurrentValue = x.ActualQuantity, MaxValue = x.MaxQuantity }).ToList();
            }

            if (content(CafeCurveFilenames.UserSettingsXml) != null)
            {
                // The file is found again as a FileInfo because GetUserSettings reads by path with
                // Encoding.Default. It is the first existing file of that name in list order,
                // which is the same file whose text is in contents.
                FileInfo userSettingsFile = settingsFiles.First(x => x.Name.Equals(CafeCurveFilenames.UserSettingsXml, StringComparison.OrdinalIgnoreCase) && File.Exists(x.FullName));
                UserSettings userSettings = GetUserSettings(userSettingsFile, Encoding.Default);
                // Copies every public Transmission property from the UserSettings property with
                // the same name. Each Transmission property needs a match there; otherwise
                // GetProperty returns null and the call throws.
                foreach (PropertyInfo property in typeof(Transmission).GetProperties())
                {
                    property.SetValue(settings.Transmission, typeof(UserSettings).GetProperty(property.Name).GetValue(userSettings));
                }
            }

            // The selections are used only to find each product's button, so they have no effect
            // when the products file is absent.
            List<Selection> selections = content(CafeCurveFilenames.SelectionsCsv) == null ? new List<Selection>() : GetSelections(content(CafeCurveFilenames.SelectionsCsv));
            if (content(CafeCurveFilenames.ProductsCsv) != null)
            {
                foreach (ProductItem product in GetProductItems(content(CafeCurveFilenames.ProductsCsv)))
                {
                    // A product's button is the first selection row whose select column equals the
                    // product's idx. Without a button, the beverage gets display order 0, is not
                    // enabled and is not free vend. With button 3, FreeVend reads the vars key
                    // selection03FV, and only the value 1 sets it.
                    Selection button = selections.FirstOrDefault(x => x.Select == product.Idx);
                    Beverage beverage = new Beverage
                    {
                        Idx = product.Idx,
                        Name = product.Descr,
                        SelectionCode = product.Dex,
                        Cup1Dex = product.Cup1,
                        Cup2Dex = product.Cup2,
                        Cup1Enabled = !string.IsNullOrEmpty(product.Cup1),
                        Cup2Enabled = !string.IsNullOrEmpty(product.Cup2),
                        Cup1Price = ToDecimal(product.Price),
                        Cup2Price = ToDecimal(product.Price2),
                        DisplayOrder = button == null ? 0 : button.Idx,
                        SelectionEnabled = button != null && button.Enable == 1,
                        FreeVend = button != null && vars.TryGetValue(SelectionFreeVendName(button.Idx), out value) && value == "1"
                    };

                    // Copies Condiment1..Condiment5 to AllowCondiment1..AllowCondiment5 by name,
                    // so both types must have all five properties. Only the text 1 allows a
                    // condiment.
                    for (int n = 1; n <= 5; n++)
                    {
                        typeof(Beverage).GetProperty("AllowCondiment" + n).SetValue(beverage, (string)typeof(ProductItem).GetProperty("Condiment" + n).GetValue(product) == "1");
                    }

                    settings.Beverages.Add(beverage);
                }
            }

            // An absent canister or conversion file gives an empty list, which leaves names null
            // and factors 0 below.
            List<CanisterItem> canisters = content(CanisterCsv) == null ? new List<CanisterItem>() : GetCanisterItems(content(CanisterCsv));
            List<ConversionFactor> factors = content(ConversionTableCsv) == null ? new List<ConversionFactor>() : GetConversionFactors(content(ConversionTableCsv));
            if (content(CafeCurveFilenames.CondimentsCsv) != null)
            {
                foreach (Condiment condiment in GetCondiments(content(CafeCurveFilenames.CondimentsCsv)))
                {
                    // With no conversion row for the canister, FirstOrDefault gives a factor of 0,
                    // so all four gram values read as 0. As an example, step time 2.5 with factor
                    // 4 gives 10 grams.
                    decimal factor = factors.Where(x => x.Idx == condiment.ProductCanister).Select(x => x.Factor).FirstOrDefault();

                    // The name is the description of the canister row whose idx text equals the
                    // canister number, or null when there is no such row.
                    settings.Ingredients.Add(new Ingredient
                    {
                        Canister = condiment.ProductCanister,
                        Name = canisters.Where(x => x.Idx == condiment.ProductCanister.ToString(CultureInfo.InvariantCulture)).Select(x => x.Desc).FirstOrDefault(),
                        CondimentDetails = new CondimentDetail
                        {
                            CondimentNumber = ToInt(condiment.Idx),
                            ConversionFactor = factor,
                            Grams1 = condiment.C1StepTime * factor,
                            Grams2 = condiment.C2StepTime * factor,
                            Grams3 = condiment.C3StepTime * factor,
                            Grams4 = condiment.C4StepTime * factor
                        }
                    });
                }
            }

            return settings;
        }

        /// <summary>
        /// Writes the settings back to the data files in the list, changing only the fields that the settings map to.
        /// Each file that changes is copied into the backup directory first.
        /// </summary>
        public static void WriteSettings(CafeCurveSettings settings, List<FileInfo> settingsFiles, DirectoryInfo backupDirectory)
        {
            // Only existing .csv files are loaded, keyed by name with case ignored. Every edit
            // below goes through these tables, and nothing is written until the loop at the end.
            Dictionary<string, CsvTable> tables = new Dictionary<string, CsvTable>(StringComparer.OrdinalIgnoreCase);
            foreach (FileInfo file in settingsFiles.Where(x => x.Extension.Equals(".csv", StringComparison.OrdinalIgnoreCase) && File.Exists(x.FullName)))
            {
                tables[file.Name] = new CsvTable(file);
            }

            CsvTable table;
            // Edits one field when its file was loaded and does nothing otherwise. Each call also
            // assigns the shared table variable. CsvTable.Set ignores a missing idx row or column,
            // so rows and columns are never added.
            Action<string, string, string, string> set = (file, idx, column, value) =>
            {
                if (tables.TryGetValue(file, out table))
                {
                    table.Set(idx, column, value);
                }
            };

            // Uses the same field list as ReadSettings, so each key is written in the form it is
            // read: flags as 1 or 0, and numbers in invariant culture.
            foreach (var field in IdxValueFields())
            {
                set(field.File, field.Key, "value", field.Get(settings));
            }

            foreach (var field in TimeWindowFields())
            {
                // A null slot leaves both times in the file as they are.
                TimeSlot slot = (TimeSlot)field.Slot.GetValue(field.Owner(settings));
                if (slot != null)
                {
                    set(field.File, field.Idx, "iniTime", slot.Start);
                    set(field.File, field.Idx, "endTime", slot.End);
                }
            }

            // This section needs each row's own maxQuantity, so it runs only when the levels table
            // was loaded.
            if (tables.TryGetValue(CafeCurveFilenames.LevelsCsv, out table))
            {
                // Each set call assigns table to the levels table again, so table.Get keeps
                // reading the levels file. actualQuantity is maxQuantity × FillPercent / 100; for
                // example, max 200 at 75 percent gives 150.
                foreach (var level in LevelFields())
                {
                    set(CafeCurveFilenames.LevelsCsv, level.Idx, "actualQuantity", Number(ToDecimal(table.Get(level.Idx, "maxQuantity")) * level.Cup(settings).FillPercent / 100));
                }
            }

            // Events are matched to rows by name, and an event name with no row changes nothing.
            foreach (TimedEvent timedEvent in settings.TimedEvents)
            {
                set(CafeCurveFilenames.TimedEventsCsv, timedEvent.Name, "actualQuantity", timedEvent.CurrentValue);
                set(CafeCurveFilenames.TimedEventsCsv, timedEvent.Name, "maxQuantity", timedEvent.MaxValue);
            }

            // A disabled cup has its dex code written as empty, which is how ReadSettings detects
            // a disabled cup.
            foreach (Beverage beverage in settings.Beverages)
            {
                set(CafeCurveFilenames.ProductsCsv, beverage.Idx, "descr", beverage.Name);
                set(CafeCurveFilenames.ProductsCsv, beverage.Idx, "dex", beverage.SelectionCode);
                set(CafeCurveFilenames.ProductsCsv, beverage.Idx, "cup1", beverage.Cup1Enabled ? beverage.Cup1Dex : string.Empty);
                set(CafeCurveFilenames.ProductsCsv, beverage.Idx, "cup2", beverage.Cup2Enabled ? beverage.Cup2Dex : string.Empty);
                set(CafeCurveFilenames.ProductsCsv, beverage.Idx, "price", Number(beverage.Cup1Price));
                set(CafeCurveFilenames.ProductsCsv, beverage.Idx, "price2", Number(beverage.Cup2Price));
                // Mirror of the read side: each AllowCondimentN is written to column conditionN as
                // 1 or 0.
                for (int n = 1; n <= 5; n++)
                {
                    set(CafeCurveFilenames.ProductsCsv, beverage.Idx, "condiment" + n, Flag((bool)typeof(Beverage).GetProperty("AllowCondiment" + n).GetValue(beverage)));
                }

                // Display order 0 means no button, so the selections file and the free vend flag
                // are left alone. Otherwise the display order is the selections idx; for example,
                // button 3 writes the select and enable columns of row 3 and the vars key
                // selection03FV.
                if (beverage.DisplayOrder > 0)
                {
                    string button = beverage.DisplayOrder.ToString(CultureInfo.InvariantCulture);
                    set(CafeCurveFilenames.SelectionsCsv, button, "select", beverage.Idx);
                    set(CafeCurveFilenames.SelectionsCsv, button, "enable", Flag(beverage.SelectionEnabled));
                    set(CafeCurveFilenames.VarsCsv, SelectionFreeVendName(beverage.DisplayOrder), "value", Flag(beverage.FreeVend));
                }
            }

            // Only ingredients with condiment details are written, keyed by condiment number.
            foreach (Ingredient ingredient in settings.Ingredients.Where(x => x.CondimentDetails != null))
            {
                CondimentDetail details = ingredient.CondimentDetails;
                string idx = details.CondimentNumber.ToString(CultureInfo.InvariantCulture);
                set(CafeCurveFilenames.CondimentsCsv, idx, "ProductCanister", ingredient.Canister.ToString(CultureInfo.InvariantCulture));
                // Grams are turned back into step times by dividing by the factor; for example, 10
                // grams at factor 4 writes 2.5. With a zero factor the step times are left
                // unchanged, because there is nothing to divide by.
                if (details.ConversionFactor != decimal.Zero)
                {
                    set(CafeCurveFilenames.CondimentsCsv, idx, "C1StepTime", Number(details.Grams1 / details.ConversionFactor));
                    set(CafeCurveFilenames.CondimentsCsv, idx, "C2StepTime", Number(details.Grams2 / details.ConversionFactor));
                    set(CafeCurveFilenames.CondimentsCsv, idx, "C3StepTime", Number(details.Grams3 / details.ConversionFactor));
                    set(CafeCurveFilenames.CondimentsCsv, idx, "C4StepTime", Number(details.Grams4 / details.ConversionFactor));
                }
            }

            // Unchanged tables are not rewritten. The copy is made before the write, so the backup
            // holds the old text.
            foreach (CsvTable changed in tables.Values.Where(x => x.Changed))
            {
                Backup(changed.File, backupDirectory);
                File.WriteAllText(changed.File.FullName, changed.ToCsv());
            }

            // The user settings are reloaded from disk, updated from Transmission and compared by
            // their ToXml output. The file is backed up and rewritten only when that output
            // differs.
            FileInfo userSettingsFile = settingsFiles.FirstOrDefault(x => x.Name.Equals(CafeCurveFilenames.UserSettingsXml, StringComparison.OrdinalIgnoreCase) && File.Exists(x.FullName));
            if (userSettingsFile != null)
            {
                UserSettings userSettings = GetUserSettings(userSettingsFile, Encoding.Default);
                string oldXml = userSettings.ToXml();
                foreach (PropertyInfo property in typeof(Transmission).GetProperties())
                {
                    typeof(UserSettings).GetProperty(property.Name).SetValue(userSettings, property.GetValue(settings.Transmission));
                }

                if (userSettings.ToXml() != oldXml)
                {
                    Backup(userSettingsFile, backupDirectory);
                    File.WriteAllText(userSettingsFile.FullName, userSettings.ToXml());
                }
            }
        }

        #endregion

        #region helpers

        /// <summary>
        /// The settings held in vars.csv and vmc.csv: file, idx, how the setting is written as a value and how a value sets it.
        /// </summary>
        private static IEnumerable<(string File, string Key, Func<CafeCurveSettings, string> Get, Action<CafeCurveSettings, string> Set)> IdxValueFields()
        {
            string vars = CafeCurveFilenames.VarsCsv;
            string vmc = CafeCurveFilenames.VmcCsv;

            // Every flag setting reads as true only from the text 1 and is written as 1 or 0.
            yield return (vars, nameof(VarNames.AutoClean), s => Flag(s.AutoClean), (s, v) => s.AutoClean = v == "1");
            yield return (vars, nameof(VarNames.company), s => s.Operator.Name, (s, v) => s.Operator.Name = v);
            yield return (vars, nameof(VarNames.phone), s => s.Operator.PhoneNumber, (s, v) => s.Operator.PhoneNumber = v);
            // The keys weekDay1..weekDay7 are built by replacing the 1 in the name, and WeekDays
            // ties them to Days.Monday..Sunday.
            for (int n = 1; n <= 7; n++)
            {
                // day is declared inside the loop, so each yielded lambda captures its own
                // property and not the last one.
                PropertyInfo day = typeof(Days).GetProperty(WeekDays[n - 1]);
                yield return (vars, nameof(VarNames.weekDay1).Replace("1", n.ToString(CultureInfo.InvariantCulture)), s => Flag((bool)day.GetValue(s.FreeVend.Days)), (s, v) => day.SetValue(s.FreeVend.Days, v == "1"));
            }

            yield return (vmc, nameof(VmcNames.freeVend), s => Flag(s.FreeVend.Enabled), (s, v) => s.FreeVend.Enabled = v == "1");
            yield return (vmc, nameof(VmcNames.disableMachine), s => Flag(s.MachineDisable.Enabled), (s, v) => s.MachineDisable.Enabled = v == "1");
            // Ounces go through ToInt, so text that is not a whole number, such as 8.5, reads as
            // 0.
            yield return (vmc, nameof(VmcNames.cup1), s => Number(s.Cup1.Ounces), (s, v) => s.Cup1.Ounces = ToInt(v));
            yield return (vmc, nameof(VmcNames.cup2), s => Number(s.Cup2.Ounces), (s, v) => s.Cup2.Ounces = ToInt(v));
            yield return (vmc, nameof(VmcNames.eventsON), s => Flag(s.DecounterEventsEnabled), (s, v) => s.DecounterEventsEnabled = v == "1");
            yield return (vmc, nameof(VmcNames.setTemperature), s => Number(s.SetTemperature), (s, v) => s.SetTemperature = ToInt(v));
            // The stored integer is cast to CupStationLightBehavior and written back as that
            // integer.
            yield return (vmc, nameof(VmcNames.setCupLight), s => Number((int)s.SetCupLight), (s, v) => s.SetCupLight = (CupStationLightBehavior)ToInt(v));
            yield return (vmc, nameof(VmcNames.setCupStation), s => Flag(s.SetCupStation), (s, v) => s.SetCupStation = v == "1");
            // Every VmcNames member ending in StepTime maps to the public CafeCurveSettings
            // property with the same name, case ignored. That property must exist and hold a
            // decimal; otherwise the getter's cast or SetValue fails.
            foreach (string name in Enum.GetNames(typeof(VmcNames)).Where(x => x.EndsWith("StepTime")))
            {
                PropertyInfo stepTime = typeof(CafeCurveSettings).GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                yield return (vmc, name, s => Number((decimal)stepTime.GetValue(s)), (s, v) => stepTime.SetValue(s, ToDecimal(v)));
            }
        }

        /// <summary>
        /// The time windows: freeVend.csv freeTime1..3 and disableMachine.csv disaTime1..7 (Monday..Sunday).
        /// </summary>
        private static IEnumerable<(string File, string Idx, Func<CafeCurveSettings, object> Owner, PropertyInfo Slot)> TimeWindowFields()
        {
            // Owner returns the options object that holds the TimeSlot property named by Slot, so
            // read and write share one PropertyInfo per window.
            for (int n = 1; n <= 3; n++)
            {
                yield return (CafeCurveFilenames.FreeVendCsv, DailyScheduleType.freeTime.ToString() + n, s => s.FreeVend, typeof(FreeVendOptions).GetProperty("TimeSlot" + n));
            }

            for (int n = 1; n <= 7; n++)
            {
                yield return (CafeCurveFilenames.DisableMachineCsv, DailyScheduleType.disaTime.ToString() + n, s => s.MachineDisable, typeof(MachineDisableOptions).GetProperty(WeekDays[n - 1]));
            }
        }

        /// <summary>
        /// Ties rows cup1Water and cup2Water of the levels file to Cup1 and Cup2.
        /// </summary>
        private static IEnumerable<(string Idx, Func<CafeCurveSettings, Cup> Cup)> LevelFields()
        {
            yield return (LevelNames.cup1Water.ToString(), s => s.Cup1);
            yield return (LevelNames.cup2Water.ToString(), s => s.Cup2);
        }

        /// <summary>
        /// Builds the vars key for a button's free vend flag with at least two digits: 3 gives
        /// selection03FV, 12 gives selection12FV, and 100 gives selection100FV.
        /// </summary>
        private static string SelectionFreeVendName(int button)
        {
            return "selection" + button.ToString("00", CultureInfo.InvariantCulture) + "FV";
        }

        private static string Flag(bool value)
        {
            return value ? "1" : "0";
        }

        /// <summary>
        /// Invariant culture keeps the dot as the decimal separator. Integer arguments convert to
        /// decimal implicitly.
        /// </summary>
        private static string Number(decimal value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Unparseable or null text gives 0, because TryParse sets output to 0 on failure and the
        /// return value is not checked.
        /// </summary>
        private static int ToInt(string value)
        {
            int output;
            int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out output);
            return output;
        }

        /// <summary>
        /// Like ToInt; NumberStyles.Number also accepts thousands separators and a decimal point.
        /// </summary>
        private static decimal ToDecimal(string value)
        {
            decimal output;
            decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out output);
            return output;
        }

        /// <summary>
        /// Create does nothing when the directory already exists. A backup with the same name is
        /// overwritten, so only the latest copy of each file is kept.
        /// </summary>
        private static void Backup(FileInfo file, DirectoryInfo backupDirectory)
        {
            backupDirectory.Create();
            file.CopyTo(Path.Combine(backupDirectory.FullName, file.Name), true);
        }

        /// <summary>
        /// A null map lets CsvHelper map columns by property name. ToList runs the lazy enumeration
        /// before the reader is disposed.
        /// </summary>
        private static List<T> GetRecords<T>(string csvContent, ClassMap map)
        {
            using (StringReader reader = new StringReader(csvContent))
            using (CsvReader csv = new CsvReader(reader, CsvConfig))
            {
                if (map != null)
                {
                    csv.Context.RegisterClassMap(map);
                }

                return csv.GetRecords<T>().ToList();
            }
        }

        /// <summary>
        /// The CsvWriter is disposed before writer.ToString(), so its buffered output has been
        /// flushed into the StringWriter. The map must not be null here.
        /// </summary>
        private static string BuildCsvContent<T>(IEnumerable<T> records, ClassMap map)
        {
            using (StringWriter writer = new StringWriter())
            {
                using (CsvWriter csv = new CsvWriter(writer, CsvConfig))
                {
                    csv.Context.RegisterClassMap(map);
                    csv.WriteRecords(records);
                }

                return writer.ToString();
            }
        }

        /// <summary>
        /// A CSV data file as rows of fields found by their idx and column name, so that fields can be changed and
        /// every other field kept as it was.
        /// </summary>
        private class CsvTable
        {
            /// <summary>
            /// Holds every record as raw text, header included. rows[0] is the header row used for
            /// every column lookup.
            /// </summary>
            private readonly List<string[]> rows = new List<string[]>();

            public CsvTable(FileInfo file)
            {
                File = file;
                // Fully qualified because, inside this class, File names the FileInfo property and
                // not System.IO.File.
                using (StringReader reader = new StringReader(System.IO.File.ReadAllText(file.FullName)))
                using (CsvParser parser = new CsvParser(reader, CsvConfig))
                {
                    // CsvParser returns each record as plain strings with no header handling or
                    // type conversion, so each row can be written back field by field.
                    while (parser.Read())
                    {
                        rows.Add(parser.Record);
                    }
                }
            }

            public FileInfo File { get; }

            /// <summary>
            /// Set sets this only when it actually replaces a field's text; it is never reset.
            /// </summary>
            public bool Changed { get; private set; }

            public string Get(string idx, string column)
            {
                string[] row = Row(idx);
                int index = Column(column);
                // Null when the idx row or the column is missing, or when the row is too short to
                // hold that column.
                return row == null || index < 0 || index >= row.Length ? null : row[index];
            }

            /// <summary>
            /// Sets a field, keeping its text when it already holds the same number.
            /// </summary>
            public void Set(string idx, string column, string value)
            {
                string current = Get(idx, column);
                decimal currentNumber;
                decimal newNumber;

                // Nothing is written when the field does not exist, when the text is already equal
                // (a null value counts as empty), or when both texts parse to the same number. For
                // example, current 2.50 with new 2.5 keeps 2.50 and leaves Changed as it was.
                if (current == null || current == (value ?? string.Empty) ||
                    (decimal.TryParse(current, NumberStyles.Number, CultureInfo.InvariantCulture, out currentNumber) &&
                     decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out newNumber) && currentNumber == newNumber))
                {
                    return;
                }

                // Get returned non-null above, so the row exists and the column index lies within
                // it.
                Row(idx)[Column(column)] = value ?? string.Empty;
                Changed = true;
            }

            private int Column(string name)
            {
                // Matches the header row with case ignored. Gives -1 when there are no rows or no
                // such column.
                return rows.Count == 0 ? -1 : Array.FindIndex(rows[0], x => x.Equals(name, StringComparison.OrdinalIgnoreCase));
            }

            private string[] Row(string idx)
            {
                int index = Column("idx");
                // Searches the data rows only, comparing the idx text exactly and with case. The
                // first match wins, and rows too short to hold the idx column are passed over.
                return index < 0 ? null : rows.Skip(1).FirstOrDefault(x => index < x.Length && x[index] == idx);
            }

            /// <summary>
            /// Writes each row as a plain field list, header first. WriteField quotes a field where
            /// CSV needs it, and NextRecord ends each row with the configured line feed.
            /// </summary>
            public string ToCsv()
            {
                using (StringWriter writer = new StringWriter())
                {
                    using (CsvWriter csv = new CsvWriter(writer, CsvConfig))
                    {
                        foreach (string[] row in rows)
                        {
                            foreach (string field in row)
                            {
                                csv.WriteField(field);
                            }

                            csv.NextRecord();
                        }
                    }

                    return writer.ToString();
                }
            }
        }

        #endregion
    }
}
