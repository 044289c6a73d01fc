/*
 * Holds the fixed file names for the CSV, XML and JSON files the tools work with, as static
 * read-only strings in one class.
 */
namespace CafeCurveTools
{
    public class CafeCurveFilenames
    {
        /// <summary>
        /// Each value is a bare file name with no folder part; the mixed casing, as in
        /// disableMachine.csv, matters on case-sensitive file systems.
        /// </summary>
        public static readonly string CondimentsCsv = "condiments.csv";
        public static readonly string DecountersCsv = "decounters.csv";
        public static readonly string DisableMachineCsv = "disableMachine.csv";
        public static readonly string FreeVendCsv = "freeVend.csv";
        public static readonly string LevelsCsv = "levels.csv";
        public static readonly string LocationCsv = "location.csv";
        public static readonly string ProductsCsv = "products.csv";
        public static readonly string SelectionsCsv = "selections.csv";
        public static readonly string TimedEventsCsv = "timedEvents.csv";
        public static readonly string VarsCsv = "vars.csv";
        public static readonly string VmcCsv = "vmc.csv";
        public static readonly string UserSettingsXml = "UserSettings.xml";
        public static readonly string SettingsJson = "CafeCurveSettings.json";
        public static readonly string DailyActionsJson = "DailyActions.json";
    }
}
