/*
 * Console entry point with two separate modes. /certify runs standalone checks on files named in
 * appsettings.json, prints a coloured PASS/FAIL line per check and a final count, and saves the
 * combined settings as JSON. Any other arguments build a dependency container with NLog logging
 * and verify that the local time zone is on an approved IANA list. Each Toolset operation whose
 * switch is present then runs, in a fixed order. /auto always runs heartbeat, metadata, daily
 * actions, sales and settings sync, and adds decounters and low-decounter alerts only once their
 * configured interval has passed since the time recorded in the toolset's history.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using CafeCurveTools;
using CafeCurveTools.Enums;
using CafeCurveTools.Entities;
using TimeZoneConverter;
using Middleware.DataModel.DTO;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using NLog.Extensions.Logging;

namespace CafeCurveClient
{
  class Program
  {
    /// <summary>
    /// Every check goes through DisplayTestResult, whose returned bool drives failedTests++. Checks
    /// never stop on a failure, so the final status counts every failed check. An exception inside
    /// a guarded parse check only turns that check into a FAIL. An exception anywhere else jumps to
    /// the outer catch, which prints a fatal message and no status line.
    /// </summary>
    public static void Certify()
    {
      string certFile = Path.Combine(Environment.CurrentDirectory, "CertSettings.json"); // Store settings on disk for validation after certification testing has completed

      // Each key read through the indexer below yields null when it is missing. File.Exists(null)
      // returns false, so the matching "found" checks report FAIL instead of throwing.
      ConfigurationBuilder builder = new ConfigurationBuilder();
      builder.AddJsonFile("appsettings.json");
      IConfigurationRoot config = builder.Build();

      bool testPassed = false;
      int failedTests = 0;

      // If the SettingsFiles section is absent this is null. The settings loop later throws into
      // the outer catch, which ends certification with the fatal message.
      List<string> settingsFiles = config.GetSection("SettingsFiles").Get<List<string>>();

      Console.WriteLine("");
      Console.WriteLine("Executing certification tests...");
      Console.WriteLine("");

      try
      {
        string uiExecutable      = config["HotUIExecutable"];
        string serviceExecutable = config["HotServiceExecutable"];
        string deviceDataFile    = config["DexFile"];
        string dailyActFile      = config["DailyActFile"];
        string debugMessagesFile = config["DebugFile"];
        string teamViewerConfig  = config["TeamViewerConfigFile"];
        string decountersFile    = config["DecountersFile"];

        // These values are gathered before any existence check so they can appear inside the test
        // labels. For example, the DEX firmware check reads the file even when the DEX-found check
        // is about to fail.
        string uiVersion = Toolset.GetAssemblyVersion(uiExecutable, null);
        string serviceVersion = Toolset.GetAssemblyVersion(serviceExecutable, null);
        string teamViewerId = Toolset.GetTeamViewerId(teamViewerConfig, null);
        string dexFirmwareVersion = Toolset.GetUcbFirmwareVersion(new FileInfo(deviceDataFile), null);
        string vendMachineModel = string.Empty;

        // Read the machine model from the vars file
        try
        {
          // Reads the first configured settings path that ends with the vars CSV file name,
          // compared case-insensitively. First throws when no path matches. The empty catch then
          // leaves vendMachineModel empty, so the machine-model check fails and the {vmc}
          // placeholders below are replaced with nothing.
          Dictionary<string, string> varCsvValues = DataFileUtilities.GetIdxValues(File.ReadAllText(settingsFiles.First(x => x.EndsWith(CafeCurveFilenames.VarsCsv, StringComparison.OrdinalIgnoreCase))));

          if(varCsvValues.ContainsKey(VarNames.vmc.ToString()))
          {
            vendMachineModel = varCsvValues[VarNames.vmc.ToString()];
          }
        }
        catch
        {}
        
        if(!DisplayTestResult("HotUI.exe found.", File.Exists(uiExecutable)))
        {
          failedTests++;
        }

        if (!DisplayTestResult($"HotUI.exe version found ({uiVersion}).", uiVersion != "0.0.0.0"))
        {
          failedTests++;
        }

        if(!DisplayTestResult("HotService.exe found.", File.Exists(serviceExecutable)))
        {
          failedTests++;
        }

        if(!DisplayTestResult($"HotService.exe version found ({serviceVersion}).", serviceVersion != "0.0.0.0"))
        {
          failedTests++;
        }

        if(!DisplayTestResult("Decounters file found.", File.Exists(decountersFile)))
        {
          failedTests++;
        }

        try
        {
          // testPassed is reset before every guarded check so that a throw or an empty result
          // reports FAIL instead of reusing the previous check's outcome.
          testPassed = false;

          List<QuantityItem> decounters = DataFileUtilities.GetQuantityItems(new FileInfo(decountersFile), Encoding.ASCII);

          if(decounters != null && decounters.Count > 0)
          {
            string[] decountersExpected = Enum.GetNames(typeof(DecounterNames));

            foreach(string decounterName in decountersExpected)
            {
              // Each name in DecounterNames must match exactly one item's Idx, ignoring case. Zero
              // matches or two matches for "X" both fail and each adds one failure. The parsable
              // check below still passes whenever the list is non-empty.
              if (!DisplayTestResult($"Decounters file contains {decounterName} decounter.", decounters.Where(x => x.Idx.Equals(decounterName, StringComparison.OrdinalIgnoreCase)).Count() == 1))
              {
                failedTests++;
              }
            }

            testPassed = true;
          }
        }
        catch
        {
          testPassed = false;
        }

        if (!DisplayTestResult("Decounters file parsable.", testPassed))
        {
          failedTests++;
        }

        // Get the local machine info available by the existing files
        if (!DisplayTestResult("DEX file found.", File.Exists(deviceDataFile)))
        {
          failedTests++;
        }

        if (!DisplayTestResult($"DEX file contains UCB firmware version ({dexFirmwareVersion}).", !string.IsNullOrEmpty(dexFirmwareVersion)))
        {
          failedTests++;
        }

        if (!DisplayTestResult($"Determined machine model ({vendMachineModel}).", !string.IsNullOrEmpty(vendMachineModel)))
        {
          failedTests++;
        }

        if (!DisplayTestResult("Daily actions file found.", File.Exists(dailyActFile)))
        {
          failedTests++;
        }

        try
        {
          testPassed = false;

          List<DailyActionItem> dailyActions = DataFileUtilities.GetDailyActions(new FileInfo(dailyActFile), Encoding.ASCII);

          // The daily actions file counts as parsable only when it yields at least one item.
          if (dailyActions != null && dailyActions.Count > 0)
          {
            // file exists and parses
            testPassed = true;
          }
        }
        catch
        {
          testPassed = false;
        }

        if (!DisplayTestResult("Daily actions file parsable.", testPassed))
        {
          failedTests++;
        }

        if (!DisplayTestResult("Debug file found.", File.Exists(debugMessagesFile)))
        {
          failedTests++;
        }

        try
        {
          testPassed = false;

          List<KeyValuePair<DateTime, string>> debugMessagesLines = DataFileUtilities.GetSalesLines(new FileInfo(debugMessagesFile));

          // The debug file passes only when both counts are above zero: at least one line starts
          // with the \x02 character followed by "sell;", and at least one line contains
          // "LoadForm". A file holding only one kind of line fails.
          int vendCount = debugMessagesLines.Where(x => x.Value.StartsWith("\x02sell;")).Count();
          int initCount = debugMessagesLines.Where(x => x.Value.Contains("LoadForm")).Count();

          if (vendCount > 0 && initCount > 0)
          {
            // file exists and parses
            testPassed = true;
          }
        }
        catch
        {
          testPassed = false;
        }

        if (!DisplayTestResult("Debug file parsable.", testPassed))
        {
          failedTests++;
        }

        if (!DisplayTestResult("TeamViewer config file found.", File.Exists(teamViewerConfig)))
        {
          failedTests++;
        }

        if (!DisplayTestResult("TeamViewer ID parsed.", !string.IsNullOrEmpty(teamViewerId)))
        {
          failedTests++;
        }

        // Collects the {vmc}-substituted FileInfo for every configured path, missing ones
        // included, and hands the whole list to ReadSettings after the loop.
        List<FileInfo> settingsFilesSeen = new List<FileInfo>();

        // Get the actual values from the settings files and validate they're present
        foreach (string settingsFile in settingsFiles)
        {
          // The {vmc} placeholder takes the machine model read earlier. For example,
          // "cfg/{vmc}/vmc.csv" with model "A1" becomes "cfg/A1/vmc.csv". With an empty model it
          // becomes "cfg//vmc.csv".
          FileInfo fi = new FileInfo(settingsFile.Replace("{vmc}", vendMachineModel));
        
          settingsFilesSeen.Add(fi);

          testPassed = false;

          // Create a base user settings file if it does not exist
          if (!fi.Exists && fi.Name.Equals(CafeCurveFilenames.UserSettingsXml, StringComparison.OrdinalIgnoreCase))
          {
            Toolset.WriteUserSettings(new UserSettings(), fi, null);
            fi.Refresh();
          }

          // The label shows the configured name, which may still contain the {vmc} placeholder,
          // not the substituted path.
          if (!DisplayTestResult($"File {Path.GetFileName(settingsFile)} found.", fi.Exists))
          {
            failedTests++;
          }

          if (fi.Exists)
          {
            // Dispatches on the lower-cased file name. A name that matches no case leaves
            // testPassed false, so that file's parsable check fails even when the file exists. A
            // missing file skips the switch and fails both its found check and its parsable check.
            switch (fi.Name.ToLower())
            {
              case "canister.csv":
                try
                {
                  // Like most cases below, this passes only when parsing returns at least one
                  // item. An empty file or a throw reports FAIL.
                  var items = DataFileUtilities.GetCanisterItems(File.ReadAllText(fi.FullName));

                  if (items.Count > 0)
                  {
                    testPassed = true;
                  }
                  else
                  {
                    testPassed = false;
                  }
                }
                catch
                {
                  testPassed = false;
                }
                break;
              case "category1.csv":
              case "category2.csv":
              case "category3.csv":
              case "category4.csv":
                try
                {
                  var items = DataFileUtilities.GetCategory(File.ReadAllText(fi.FullName));

                  if (items.Count > 0)
                  {
                    testPassed = true;
                  }
                  else
                  {
                    testPassed = false;
                  }
                }
                catch
                {
                  testPassed = false;
                }
             break;
             case "condiments.csv":
                try
                {
                  var items = DataFileUtilities.GetCondiments(File.ReadAllText(fi.FullName));

                  if (items.Count > 0)
                  {
                    testPassed = true;
                  }
                  else
                  {
                    testPassed = false;
                  }
                }
                catch
                {
                  testPassed = false;
                }
                break;
              case "conversiontable.csv":
                try
                {
                  var items = DataFileUtilities.GetConversionFactors(File.ReadAllText(fi.FullName));

                  if (items.Count > 0)
                  {
                    testPassed = true;
                  }
                  else
                  {
                    testPassed = false;
                  }
                }
                catch
                {
                  testPassed = false;
                }
                break;
              case "disablemachine.csv":
                try
                {
                  // Unlike the other CSV cases, a schedule passes whenever GetSchedule does not
                  // throw, even if it returns nothing.
                  var items = DataFileUtilities.GetSchedule(File.ReadAllText(fi.FullName));

                  // schedule was found and returned
                  testPassed = true;
                }
                catch
                {
                  testPassed = false;
                }
                break;
              case "english.xml":
                try
                {
                  if (fi.FullName.Contains("text-"))
                  {
                    testPassed = (DataFileUtilities.GetLanguageStrings(File.ReadAllText(fi.FullName)).Count > 0);
                  }
                  else
                  {
                    testPassed = DataFileUtilities.GetLanguageStrings(File.ReadAllText(fi.FullName)).Count > 0;
                  }
                }
                catch
                {
                  testPassed = false;
                }
                break;
              case "freevend.csv":
                try
                {
                  var items = DataFileUtilities.GetSchedule(File.ReadAllText(fi.FullName));

                  // schedule was found and returned
                  testPassed = true;
                }
                catch
                {
                  testPassed = false;
                }
                break;
              case "levels.csv":
                try
                {
                  // levels.csv and timedevents.csv are both checked with the text overload of
                  // GetQuantityItems.
                  var items = DataFileUtilities.GetQuantityItems(File.ReadAllText(fi.FullName));

                  if (items.Count > 0)
                  {
                    testPassed = true;
                  }
                  else
                  {
                    testPassed = false;
                  }
                }
                catch
                {
                  testPassed = false;
                }
                break;
              case "location.csv":
                try
                {
                  var items = DataFileUtilities.GetIdxValues(File.ReadAllText(fi.FullName));

                  if (items.Count > 0)
                  {
                    testPassed = true;
                  }
                  else
                  {
                    testPassed = false;
                  }
                }
                catch
                {
                  testPassed = false;
                }
                break;
              case "products.csv":
                try
                {
                  var items = DataFileUtilities.GetProductItems(File.ReadAllText(fi.FullName));

                  if (items.Count > 0)
                  {
                    testPassed = true;
                  }
                  else
                  {
                    testPassed = false;
                  }
                }
                catch
                {
                  testPassed = false;
                }
                break;
              case "selections.csv":
                try
                {
                  var items = DataFileUtilities.GetSelections(File.ReadAllText(fi.FullName));

                  if (items.Count > 0)
                  {
                    testPassed = true;
                  }
                  else
                  {
                    testPassed = false;
                  }
                }
                catch
                {
                  testPassed = false;
                }
                break;
              case "timedevents.csv":
                try
                {
                  var items = DataFileUtilities.GetQuantityItems(File.ReadAllText(fi.FullName));

                  if (items.Count > 0)
                  {
                    testPassed = true;
                  }
                  else
                  {
                    testPassed = false;
                  }
                }
                catch
                {
                  testPassed = false;
                }
                break;
              case "usersettings.xml":
                // we created a blank base settings file if it didn't exist, so pass the test no matter what
                testPassed = true;
                break;
              case "vars.csv":
                try
                {
                  // The vars file is parsed again here from the substituted path. Every VarNames
                  // name must be a key, and each missing name adds one failure. The parsable check
                  // itself passes as long as the file has any entries.
                  Dictionary<string, string> varCsvValues = DataFileUtilities.GetIdxValues(File.ReadAllText(fi.FullName));

                  if (varCsvValues.Count > 0)
                  {
                    string[] varsExpected = Enum.GetNames(typeof(VarNames));

                    foreach (string varExpected in varsExpected)
                    {
                      if(!DisplayTestResult($"File {Path.GetFileName(settingsFile)} contains setting {varExpected}.", varCsvValues.ContainsKey(varExpected)))
                      {
                        failedTests++;
                      }
                    }

                    testPassed = true;
                  }
                  else
                  {
                    testPassed = false;
                  }
                }
                catch
                {
                  testPassed = false;
                }
                break;
              case "vmc.csv":
                try
                {
                  Dictionary<string, string> vmcCsvValues = DataFileUtilities.GetIdxValues(File.ReadAllText(fi.FullName));

                  if (vmcCsvValues.Count > 0)
                  {
                    // Follows the same pattern as vars.csv, but the expected keys are the names in
                    // VmcNames.
                    string[] vmsExpected = Enum.GetNames(typeof(VmcNames));

                    foreach (string vmExpected in vmsExpected)
                    {
                      if(!DisplayTestResult($"File {Path.GetFileName(settingsFile)} contains setting {vmExpected}.", vmcCsvValues.ContainsKey(vmExpected)))
                      {
                        failedTests++;
                      }
                    }

                    testPassed = true;
                  }
                  else
                  {
                    testPassed = false;
                  }
                }
                catch
                {
                  testPassed = false;
                }
                break;
            }
          }

          // Runs once per configured file. It reports whatever the switch left in testPassed, and
          // false for files that do not exist.
          if (!DisplayTestResult($"File {Path.GetFileName(settingsFile)} parsable.", testPassed))
          {
            failedTests++;
          }
        }

        try
        {
          // Builds the combined settings from every path seen, missing ones included. A null
          // result or an exception leaves any earlier CertSettings.json untouched. A failure here
          // prints a message but is not counted in failedTests.
          CafeCurveSettings certSettings = DataFileUtilities.ReadSettings(settingsFilesSeen);

          if (certSettings != null)
          {
            if(File.Exists(certFile))
            {
              File.Delete(certFile);
            }

            File.WriteAllText(certFile, JsonConvert.SerializeObject(certSettings));

            Console.WriteLine("");
            Console.WriteLine("Settings were written to disk for further validation at:");
            Console.WriteLine(certFile);
          }
        }
        catch(Exception ex)
        {
          Console.WriteLine("");
          Console.WriteLine($"Exception writing certification settings file ({certFile}): {ex.Message}.");
        }

        Console.WriteLine("");
        // Prints PASS only when no check failed. For example, three failed checks print "FAIL (3
        // failures)".
        Console.WriteLine("Certification status: " + (failedTests == 0 ? "PASS" : $"FAIL ({failedTests} failures)") + ".");
      }
      catch (Exception ex)
      {
        Console.WriteLine($"Unable to execute cerfication. Fatal exception: { ex.Message }.");
      }
    }

    /// <summary>
    /// Writes "[PASS] name" or "[FAIL] name" with only the verdict coloured, then restores the
    /// previous colour. It returns its input unchanged so callers can test the result inline.
    /// </summary>
    public static bool DisplayTestResult(string testName, bool testPassed)
    {
      ConsoleColor priorConsoleColor = Console.ForegroundColor;

      Console.Write("[");

      if(testPassed)
      {
        Console.ForegroundColor = ConsoleColor.Green;
        Console.Write("PASS");
      }
      else
      {
        Console.ForegroundColor = ConsoleColor.Red;
        Console.Write("FAIL");
      }

      Console.ForegroundColor = priorConsoleColor;
      Console.WriteLine("] " + testName);

      return testPassed;
    }

    static void Main(string[] args)
    {
      // With no switches the program only prints usage. Any unrecognised switches still pass
      // through the time zone check and the start and completion log lines.
      if(args == null || args.Count() == 0)
      {
        ShowHelp();
        return;
      }

      // /certify is handled before the container and logging are built. Every other switch in the
      // same call is ignored.
      if(args.Contains("/certify", StringComparer.OrdinalIgnoreCase))
      {
        Certify();
        return;
      }

      // Toolset is registered as transient, so this single resolved instance serves every
      // operation below and keeps its state across them.
      IServiceProvider serviceProvider = BuildServiceProvider();

      Toolset toolset = serviceProvider.GetRequiredService<Toolset>();
      ILogger<Program> logger = serviceProvider.GetRequiredService<ILogger<Program>>();

      logger.LogInformation($"Cafe Curve Client starting");
      logger.LogDebug($"Current directory: {Environment.CurrentDirectory}");

      // Check local machine time zone IANA code against the approved list
      try
      {
        logger.LogDebug($"About to check the local machine against the approved time zones list.");
        
        string localTimeZone;
        
        // On Linux the local Id is already an IANA name. On Windows it is converted with the "001"
        // territory before the list lookup.
        if(RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
          localTimeZone = TimeZoneInfo.Local.Id;
        }
        else
        {
          localTimeZone = TZConvert.WindowsToIana(TimeZoneInfo.Local.Id, "001"); // 001 is the default territory
        }

        // The lookup ignores case. A time zone that is not on the list logs an error and returns
        // before any operation runs.
        if (!CafeCurveTimeZones.UnixTimeZones.Contains(localTimeZone, StringComparer.OrdinalIgnoreCase))
        {
          logger.LogError($"Equipment time zone ({localTimeZone}) is not in the approved list ({string.Join(", ", CafeCurveTimeZones.UnixTimeZones)}). Aborting.");
          return;
        }

        logger.LogDebug($"Equipment time zone ({localTimeZone}) is in the approved list.");
      }
      catch(Exception ex)
      {
        logger.LogError(ex, $"Exception checking the local machine time zone against the approved time zones list.");
      }

      // Switches are independent and can be combined. They always run in the order written here,
      // whatever their order on the command line.
      if (args.Contains("/ping", StringComparer.OrdinalIgnoreCase))
      {
        toolset.SendPing();
      }

      if (args.Contains("/heartbeat", StringComparer.OrdinalIgnoreCase))
      {
        toolset.SendHeartbeat();
      }

      if (args.Contains("/dailyactions", StringComparer.OrdinalIgnoreCase))
      {
        toolset.SendDailyActions();
      }

      if (args.Contains("/alerts", StringComparer.OrdinalIgnoreCase))
      {
        toolset.SendDecounterLowAlerts();
      }

      if (args.Contains("/decounters", StringComparer.OrdinalIgnoreCase))
      {
        toolset.SendDecounters();
      }

      if (args.Contains("/metadata", StringComparer.OrdinalIgnoreCase))
      {
        toolset.SendMetadata();
      }

      if (args.Contains("/sales", StringComparer.OrdinalIgnoreCase))
      {
        toolset.SendSales();
      }

      if (args.Contains("/syncsettings", StringComparer.OrdinalIgnoreCase))
      {
        toolset.CheckForSettingsChanges(true);
      }

      if(args.Contains("/servicemenu", StringComparer.OrdinalIgnoreCase))
      {
        toolset.OpenServiceMenu();
      }

      if (args.Contains("/softreboot", StringComparer.OrdinalIgnoreCase))
      {
        toolset.SoftReboot();
      }

      if (args.Contains("/hardreboot", StringComparer.OrdinalIgnoreCase))
      {
        toolset.HardReboot();
      }

      // /auto runs after any individual switches. Passing /heartbeat together with /auto therefore
      // sends the heartbeat twice.
      if (args.Contains("/auto", StringComparer.OrdinalIgnoreCase))
      {
        toolset.SendHeartbeat();
        toolset.SendMetadata();
        toolset.SendDailyActions();
        toolset.SendSales();
        toolset.CheckForSettingsChanges(false);

        // A frequency of zero or less turns off timed decounter sends. Otherwise the send is due
        // once the minutes since the last send reach hours × 60. With a 6-hour setting the
        // threshold is 360 minutes, so a send 300 minutes ago is skipped. A last-send time of
        // DateTime.MinValue is always due.
        if (toolset.InstanceUserSettings.SendDecountersFrequencyHours > 0 &&
            ((DateTime.UtcNow - toolset.InstanceHistory.LastSendDecounters).TotalMinutes >= toolset.InstanceUserSettings.SendDecountersFrequencyHours * 60))
        {
          toolset.SendDecounters();
        }
        else
        {
          logger.LogDebug($"Skipped sending decounters. It has been {(DateTime.UtcNow - toolset.InstanceHistory.LastSendDecounters).TotalMinutes} minutes since the last send (SendDecountersFrequencyHours: {toolset.InstanceUserSettings.SendDecountersFrequencyHours}).");
        }

        // This check is gated by the DoLowDecounterCheck flag, not by a positive frequency. With
        // the flag on and a frequency of 0, the threshold is 0 minutes, so alerts are checked on
        // every /auto run.
        if (toolset.InstanceUserSettings.DoLowDecounterCheck &&
            (DateTime.UtcNow - toolset.InstanceHistory.LastLowDecounterAlertCheck).TotalMinutes >= toolset.InstanceUserSettings.LowDecounterAlertFrequencyHours * 60)
        {
          toolset.SendDecounterLowAlerts();
        }
        else
        {
          logger.LogDebug($"Skipped low decounter check. It has been {(DateTime.UtcNow - toolset.InstanceHistory.LastLowDecounterAlertCheck).TotalMinutes} minutes since the last send (LowDecounterAlertFrequencyHours: {toolset.InstanceUserSettings.LowDecounterAlertFrequencyHours}).");
        }
      }

      logger.LogInformation($"Cafe Curve Client completed");
    }

    /// <summary>
    /// Shown only when no arguments are given. Unknown switches produce no usage text.
    /// </summary>
    private static void ShowHelp()
    {
      Console.WriteLine(@"Usage: CafeCurveClient [OPTIONS]");
      Console.WriteLine();
      Console.WriteLine(@" Automation Mode");
      Console.WriteLine(@"  /auto         Executes heartbeat, and if needed sends metadata, daily actions,");
      Console.WriteLine(@"                and settings to middleware. Also performs actions as defined in");
      Console.WriteLine(@"                UserSettings.xml");
      Console.WriteLine(@"");
      Console.WriteLine(@" Manual Operations");
      Console.WriteLine(@"  /alerts       Send any unsent alerts to middleware");
      Console.WriteLine(@"  /certify      Performs a variety of audits against the local machine to");
      Console.WriteLine(@"                determine if the Cafe Curve UI and service menu software and");
      Console.WriteLine(@"                hardware model are compatible with this application.");
      Console.WriteLine(@"  /dailyactions Send daily actions to middleware");
      Console.WriteLine(@"  /decounters   Send decounters to middleware");
      Console.WriteLine(@"  /hardreboot   Forces an OS reboot (Ubuntu only)");
      Console.WriteLine(@"  /heartbeat    Send a heartbeat to middleware");
      Console.WriteLine(@"  /metadata     Send metadata to middleware");
      Console.WriteLine(@"  /ping         Ping middleware");
      Console.WriteLine(@"  /sales        Send any unsent sales to middleware");
      Console.WriteLine(@"  /softreboot   Requests an OS reboot via the Cafe Curve HotUI application");
      Console.WriteLine(@"  /servicemenu  Request the service menu be displayed on the local machine");
      Console.WriteLine(@"  /syncsettings Synchronizes settings with middleware");
    }

    /// <summary>
    /// Logging is opened to Trace so that filtering is left to NLog's configuration. That
    /// configuration is loaded from nlog.config after the provider has been built.
    /// </summary>
    private static IServiceProvider BuildServiceProvider()
    {
      IServiceCollection services = new ServiceCollection();
      services.AddTransient<Toolset>();

      services.AddSingleton<ILoggerFactory, LoggerFactory>();
      services.AddSingleton(typeof(ILogger<>), typeof(Microsoft.Extensions.Logging.Logger<>));

      services.AddLogging(builder =>
      {
        builder.SetMinimumLevel(LogLevel.Trace);
        builder.AddNLog(new NLog.Extensions.Logging.NLogProviderOptions 
        { 
          CaptureMessageTemplates = true,
          CaptureMessageProperties = true
        });
      });

      IServiceProvider serviceProvider = services.BuildServiceProvider();

      ILoggerFactory loggerFactory = serviceProvider.GetRequiredService<ILoggerFactory>();

      NLog.LogManager.LoadConfiguration("nlog.config");

      return serviceProvider;
    }
  }
}
