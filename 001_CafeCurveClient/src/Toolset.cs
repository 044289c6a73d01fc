/*
 * Links a vending machine to a remote middleware web service. The constructor reads
 * appsettings.json and finds the CSV settings files. It reads the machine model and ID from them,
 * loads the persisted History and UserSettings, and then runs the certification check, which
 * throws for an uncertified install, and the machine ID check. Outside callers then use the public
 * send, heartbeat and settings-sync methods to push sales, daily actions, decounters, metadata and
 * settings, or to pull newer settings down. InstanceHistory is the shared state that keeps these
 * calls incremental: each method compares against a stored hash, timestamp, line number or GUID,
 * and saves the state through WriteHistory after a step succeeds. A heartbeat response can carry a
 * command that is dispatched to the reboot, service menu, decounter and settings methods; these
 * act by writing flag files in PublicFolder or by running shell commands under sudo on Linux.
 */
using CafeCurveTools;
using CafeCurveTools.Entities;
using CafeCurveTools.Enums;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Middleware.Common;
using Middleware.DataModel.DTO.v2;
using Middleware.WebService.Client;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Serialization;

namespace CafeCurveClient
{
    /// <summary>
    /// Nothing here takes a lock, so InstanceHistory, the history file and the shared outbound
    /// directory only stay consistent when calls on one instance run one at a time.
    /// </summary>
    public class Toolset
    {
        #region fields
        /// <summary>
        /// Created once in the constructor from the Middleware.* settings and used for every remote
        /// call; each call identifies the equipment by machineId.
        /// </summary>
        private readonly WebServiceClient middlewareClient;
        private readonly IConfigurationRoot configuration;
        /// <summary>
        /// The CSV files that together hold the machine settings, in configuration order after
        /// {vmc} substitution. The list is passed whole to DataFileUtilities to read or write
        /// CafeCurveSettings, and is searched by file name to find the location and vars files.
        /// </summary>
        private readonly List<FileInfo> settingsFiles = new List<FileInfo>();
        private readonly ILogger<Toolset> logger;

        /// <summary>
        /// Set by LoadUserSettings; SendDecounterLowAlerts reads its low-percent thresholds, so it
        /// must be non-null before that method runs.
        /// </summary>
        public UserSettings InstanceUserSettings;
        /// <summary>
        /// Holds the last settings hash and change time, last machine ID, last sale time, daily
        /// action line number and data file GUID, and the metadata hash. Changes reach disk only
        /// when WriteHistory runs.
        /// </summary>
        public History InstanceHistory;

        private readonly string middlewareUri = string.Empty;
        private readonly string middlewareUsername = string.Empty;
        private readonly string middlewarePassword = string.Empty;

        /// <summary>
        /// Paths of the two executables whose file versions make up part of the certification key
        /// and are also sent as metadata.
        /// </summary>
        private readonly string hotUiExecutable = string.Empty;
        private readonly string hotServiceExecutable = string.Empty;
        private readonly string baseDirectory = string.Empty;
        /// <summary>
        /// Both this and the history file name are combined with BaseDirectory, which the
        /// constructor creates if it is missing.
        /// </summary>
        private readonly string userSettingsFilename = string.Empty;
        private readonly string historyFilename = string.Empty;
        /// <summary>
        /// Machine model read from the vars CSV. It is substituted for {vmc} in the settings file
        /// paths and forms the last part of the certification key.
        /// </summary>
        private readonly string vmc = string.Empty;
        /// <summary>
        /// DEX file that GetUcbFirmwareVersion reads for the firmware version sent in metadata.
        /// </summary>
        private readonly string dexFilename = string.Empty;
        /// <summary>
        /// DoMachineIdCheck treats this value as a reset and writes the last known ID back into the
        /// location CSV.
        /// </summary>
        private readonly string defaultMachineId = "00000001";    // If the eprom was erased this is what machine ID is set to
        /// <summary>
        /// Allowed difference, in either direction, between local UTC and the server time returned
        /// by a heartbeat.
        /// </summary>
        private readonly int maxClockDeviationMinutes = 15;
        /// <summary>
        /// Read from the ID entry of the location CSV. It stays empty when that file or entry is
        /// missing, and the heartbeat, metadata and decounter sends then abort. DoMachineIdCheck
        /// may replace it with the last known ID.
        /// </summary>
        private string machineId = string.Empty;

        #endregion

        #region constructor

        /// <summary>
        /// Order matters. vmc and machineId are read before LoadHistory, which seeds LastMachineId
        /// from machineId when no history file exists, and before DoCertificationCheck, which uses
        /// vmc. The history is loaded before DoMachineIdCheck reads it. An uncertified install
        /// makes the constructor throw, so no Toolset is produced.
        /// </summary>
        public Toolset(ILogger<Toolset> logger)
        {
            this.logger = logger;

            // The field is assigned first, but a null logger is rejected here before any logging
            // call uses it.
            if (logger == null)
            {
                throw new ArgumentException($"Parameter cannot be null.", nameof(logger));
            }

            string locationCsvPath = string.Empty;
            string varsCsvPath = string.Empty;

            // AddJsonFile without the optional flag makes Build throw when appsettings.json cannot
            // be found.
            IConfigurationBuilder builder = new ConfigurationBuilder().AddJsonFile("appsettings.json");
            this.configuration = builder.Build();

            // A missing key gives null; the three Middleware values are only used to build the web
            // service client further down.
            this.middlewareUri = configuration["Middleware.Uri"];
            this.middlewareUsername = configuration["Middleware.Username"];
            this.middlewarePassword = configuration["Middleware.Password"];

            this.hotUiExecutable = configuration["HotUIExecutable"];
            this.hotServiceExecutable = configuration["HotServiceExecutable"];
            this.baseDirectory = configuration["BaseDirectory"];
            this.dexFilename = configuration["DexFile"];

            this.userSettingsFilename = System.IO.Path.Combine(baseDirectory, CafeCurveFilenames.UserSettingsXml);
            this.historyFilename = System.IO.Path.Combine(baseDirectory, "History.xml");

            // Created before anything below writes into it, since LoadHistory and LoadUserSettings
            // may create files there.
            if (!Directory.Exists(baseDirectory))
            {
                logger.LogDebug($"Creating missing BaseDirectory \"{baseDirectory}\".");
                Directory.CreateDirectory(baseDirectory);
            }

            // Each entry is a settings file path. Only entries ending with the vars or location
            // CSV name (case-insensitive) are used below to find the model and ID, and when
            // several match the same name the last one wins.
            List<string> settingsFilePaths = configuration.GetSection("SettingsFiles").Get<List<string>>();

            logger.LogDebug($"About to check configuration for location of {CafeCurveFilenames.VarsCsv} and {CafeCurveFilenames.LocationCsv}.");

            foreach (string settingFilePath in settingsFilePaths)
            {
                if (settingFilePath.EndsWith(CafeCurveFilenames.VarsCsv, StringComparison.OrdinalIgnoreCase))
                {
                    varsCsvPath = settingFilePath;
                    logger.LogDebug($"Found {CafeCurveFilenames.VarsCsv} entry: {settingFilePath}.");
                }

                if (settingFilePath.EndsWith(CafeCurveFilenames.LocationCsv, StringComparison.OrdinalIgnoreCase))
                {
                    locationCsvPath = settingFilePath;
                    logger.LogDebug($"Found {CafeCurveFilenames.LocationCsv} entry: {settingFilePath}.");
                }
            }

            // Without a vars entry vmc stays empty. The certification key then ends in a bare
            // underscore, which does not match the certified entry, so the constructor throws.
            if (!string.IsNullOrEmpty(varsCsvPath))
            {
                vmc = GetIdxValue(new FileInfo(varsCsvPath), nameof(VarNames.vmc));
                logger.LogDebug($"Detected machine model: {vmc}.");
            }

            // Without a location entry machineId stays empty and LoadHistory does not seed a last
            // known ID.
            if (!string.IsNullOrEmpty(locationCsvPath))
            {
                machineId = GetIdxValue(new FileInfo(locationCsvPath), nameof(LocationNames.ID));
                logger.LogDebug($"Detected machine ID: {machineId}.");
            }

            //Substitute "{vmc}" with the VMC detected in VARS.CSV
            settingsFilePaths = settingsFilePaths.Select(s => s.Replace("{vmc}", vmc)).ToList();

            //Build list of available settings files
            foreach (string settingsFilePath in settingsFilePaths)
            {
                // The entries already have {vmc} replaced: with a detected model A1, a configured
                // path containing {vmc} is stored with A1 in its place, and an empty model simply
                // removes the placeholder. FileInfo only records the path, so files that do not
                // exist are not caught here.
                this.settingsFiles.Add(new FileInfo(settingsFilePath));
            }

            // Create Web Service Client
            this.middlewareClient = new WebServiceClient(this.middlewareUri, this.middlewareUsername, this.middlewarePassword);

            // LoadHistory may write a new history file at once, DoCertificationCheck may throw and
            // end construction, and DoMachineIdCheck may rewrite the location CSV.
            this.LoadHistory();
            this.LoadUserSettings();
            this.DoCertificationCheck();
            this.DoMachineIdCheck();
        }

        #endregion

        #region public methods

        /// <summary>
        /// Applies the settings to the local CSV settings files and the system time zone, then requests a reboot.
        /// </summary>
        /// <param name="settings"></param>
        /// <returns>True if the settings were applied.</returns>
        public bool ApplySettingsToCsvFiles(CafeCurveSettings settings)
        {
            // Only the CSV write below decides the return value. The time zone branch also sets
            // this flag, but the try or catch always overwrites it.
            bool isApplied;

            // The zone is compared by ID with the current local zone. It is only changed when the
            // name passes the character filter, because the name is appended to a shell command.
            if (TimeZoneInfo.Local.Id != settings.TimeZoneName)
            {
                if (!string.IsNullOrEmpty(settings.TimeZoneName) && Regex.IsMatch(settings.TimeZoneName, @"^[A-Za-z0-9_+\-/]+$"))
                {
                    logger.LogInformation($"Time zone is changing from {TimeZoneInfo.Local.Id} to {settings.TimeZoneName}.");
                    // The command is started and not awaited, so the zone change may still be
                    // running while the CSV files are written.
                    ExecuteAdminBashCommand("sudo timedatectl set-timezone " + settings.TimeZoneName);
                    isApplied = true;
                }
                else
                {
                    logger.LogWarning($"Ignoring invalid time zone name \"{settings.TimeZoneName}\".");
                }
            }

            try
            {
                // The backups directory under BaseDirectory is passed along with the settings
                // files; any exception from the writer is logged and turns the result into false.
                DataFileUtilities.WriteSettings(settings, this.settingsFiles, new DirectoryInfo(Path.Combine(this.baseDirectory, "backups")));
                isApplied = true;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Fatal exception writing settings.");
                isApplied = false;
            }

            // Every successful write triggers SoftReboot, which sends a middleware message and
            // then writes the reboot request file. Callers such as CheckForSettingsChanges keep
            // running after it returns.
            if (isApplied)
            {
                logger.LogInformation("About to reboot after applying new settings.");
                this.SoftReboot();
            }

            return isApplied;
        }

        /// <summary>
        /// Decides the sync direction by comparing the last local change time kept in
        /// InstanceHistory with the LastUpdated time of the remote settings file. A local change is
        /// detected when the MD5 of the serialized settings differs from the stored hash. That
        /// stamps the local change time as now and forces a remote comparison, even when
        /// compareWithRemote is false.
        /// </summary>
        public void CheckForSettingsChanges(bool compareWithRemote)
        {
            DateTime lastLocalSettingsChange;
            string localSettingsHash;
            string localSettingsJson;
            CafeCurveSettings localSettings = DataFileUtilities.ReadSettings(this.settingsFiles);
            localSettingsJson = JsonConvert.SerializeObject(localSettings);

            // The hash is taken over the JSON of the parsed settings, not the raw files, so only
            // differences that survive parsing count as changes.
            localSettingsHash = EncryptionTools.GetMd5Hash(System.Text.Encoding.ASCII.GetBytes(localSettingsJson));
            // Marked as UTC so it has the same kind as the remote timestamp it is compared with
            // below.
            lastLocalSettingsChange = DateTime.SpecifyKind(InstanceHistory.LastLocalSettingsChange, DateTimeKind.Utc);

            logger.LogDebug($"About to check for changes to local settings.");

            // If there was no hash or last change stored in the history we set the change to UtcNow and store the history hash and change to the current json settings
            if ((InstanceHistory.LastLocalSettingsChange == DateTime.MinValue && String.IsNullOrEmpty(InstanceHistory.LastSettingsHash))
               || InstanceHistory.LastSettingsHash != localSettingsHash)
            {
                logger.LogInformation("Local settings are new or have changed since the last check. Updating history file and comparing local settings to remote settings.");

                logger.LogDebug($"InstanceHistory.LastSettingsHash: {InstanceHistory.LastSettingsHash}.");
                logger.LogDebug($"localSettingsJsonMd5Hash: {localSettingsHash}.");

                // this new change might be a legit change in either direction...we don't know...so, we still have to compare it to what's on the server
                lastLocalSettingsChange = DateTime.UtcNow;
                // Truncates to whole seconds: 10:15:42.736 becomes 10:15:42. The remote timestamp
                // is truncated the same way, so equal times compare equal.
                lastLocalSettingsChange = lastLocalSettingsChange.AddTicks(-lastLocalSettingsChange.Ticks % TimeSpan.TicksPerSecond);
                lastLocalSettingsChange = DateTime.SpecifyKind(lastLocalSettingsChange, DateTimeKind.Utc);
                InstanceHistory.LastLocalSettingsChange = lastLocalSettingsChange;
                InstanceHistory.LastSettingsHash = localSettingsHash;
                WriteHistory();

                // A local change always needs a remote comparison, because the server may still
                // hold settings newer than this change.
                compareWithRemote = true;
            }
            else
            {
                logger.LogDebug($"No changes to local settings were detected.");
            }

            if (compareWithRemote)
            {
                logger.LogDebug($"About to request metadata for settings file \"{CafeCurveFilenames.SettingsJson}\" from middleware.");
                // Exactly one metadata entry is expected; zero or several are logged as a failure
                // and nothing is synced.
                List<DataFileMetadataDTO> result = this.middlewareClient.GetDataFileMetadata(this.machineId, CafeCurveFilenames.SettingsJson);
                if (result.Count == 1)
                {
                    // A null LastUpdated means the middleware has no copy yet, so the local
                    // settings are uploaded as the first version.
                    if (result[0].LastUpdated == null)
                    {
                        logger.LogInformation("Settings file does not exist in middleware. About to upload it now.");
                        this.UpdateRemoteSettings(localSettings);
                    }
                    else
                    {
                        DateTime remoteSettingsLastUpdated = result[0].LastUpdated.Value;
                        remoteSettingsLastUpdated = remoteSettingsLastUpdated.AddTicks(-remoteSettingsLastUpdated.Ticks % TimeSpan.TicksPerSecond);
                        remoteSettingsLastUpdated = DateTime.SpecifyKind(remoteSettingsLastUpdated, DateTimeKind.Utc);

                        logger.LogDebug($"remoteSettingsLastUpdated: {remoteSettingsLastUpdated} {remoteSettingsLastUpdated.Kind}.");
                        logger.LogDebug($"localSettingsLastUpdated: {lastLocalSettingsChange} {lastLocalSettingsChange.Kind}.");

                        // Example after truncation: remote 10:20:05 and local 10:15:42 means the
                        // remote copy is newer and is downloaded; the reverse uploads the local
                        // settings; equal times do nothing.
                        if (remoteSettingsLastUpdated > lastLocalSettingsChange)
                        {
                            logger.LogInformation("Remote settings has a newer timestamp than local settings. Updating local settings.");

                            logger.LogDebug($"About to download data file \"{CafeCurveFilenames.SettingsJson}\" from middleware.");
                            // The GUID from the same metadata entry picks the file to download. A
                            // null result is only logged, and the history stays unchanged.
                            byte[] dataFile = this.middlewareClient.GetDataFile(this.machineId, result[0].DataFileGuid.Value);
                            if (dataFile != null)
                            {
                                // The bytes are decoded as ASCII, so any non-ASCII byte becomes a
                                // question mark before the JSON is parsed.
                                string remoteFileContents = System.Text.Encoding.ASCII.GetString(dataFile);
                                CafeCurveSettings remoteSettings = JsonConvert.DeserializeObject<CafeCurveSettings>(remoteFileContents);

                                // Applying also requests a reboot; the history is updated only
                                // after that call returns.
                                if (this.ApplySettingsToCsvFiles(remoteSettings))
                                {
                                    // Read back the recently written settings
                                    localSettings = DataFileUtilities.ReadSettings(this.settingsFiles);

                                    // Update local settings hash
                                    localSettingsJson = JsonConvert.SerializeObject(localSettings);
                                    // The written files are read back and rehashed, so the stored
                                    // hash matches what is on disk and the next check does not
                                    // mistake the download for a local change.
                                    localSettingsHash = EncryptionTools.GetMd5Hash(System.Text.Encoding.ASCII.GetBytes(localSettingsJson));
                                    InstanceHistory.LastSettingsHash = localSettingsHash;

                                    // Save history change
                                    InstanceHistory.LastLocalSettingsChange = remoteSettingsLastUpdated;
                                    // Storing the remote timestamp as the local change time makes
                                    // the next comparison equal, so the download is not uploaded
                                    // back.
                                    this.WriteHistory();

                                    SendMessage("SyncSettings", "Settings changes made in FMS were downloaded to the the equipment.");
                                }
                                else
                                {
                                    SendMessage("SyncSettings", "An error occurred attempting apply settings changes. See equipment logs for details.");
                                }
                            }
                            else
                            {
                                logger.LogError($"Failed to retrieve data file \"{CafeCurveFilenames.SettingsJson}\" from middleware.");
                            }
                        }
                        else if (remoteSettingsLastUpdated < lastLocalSettingsChange)
                        {
                            logger.LogInformation("Remote settings file has an older timestamp than local settings file. Updating settings in middleware.");
                            // Uploading also sends a SyncSettings message when the middleware
                            // accepts the file; the history is not changed.
                            this.UpdateRemoteSettings(localSettings);
                        }
                        else if (remoteSettingsLastUpdated == lastLocalSettingsChange)
                        {
                            logger.LogDebug("Remote and local settings files have the same timestamp. No updates needed.");
                        }
                    }
                }
                else
                {
                    logger.LogError($"Failed to retrieve metadata for file \"{CafeCurveFilenames.SettingsJson}\" from middleware.");
                }
            }
        }

        /// <summary>
        /// Deletes only the files directly inside the outbound directory and leaves subdirectories
        /// in place. GetFiles throws when the directory is missing, so callers create it first.
        /// </summary>
        public void ClearOutboundDirectoryFiles()
        {
            // The path is built by plain concatenation, so BaseDirectory needs a trailing
            // separator for this to name the same folder that Path.Combine with outbound gives
            // elsewhere.
            DirectoryInfo outboundDir = new DirectoryInfo(this.baseDirectory + @"outbound");

            foreach (FileInfo fi in outboundDir.GetFiles())
            {
                logger.LogDebug($"Deleting file \"{this.baseDirectory}outbound/{fi.Name}\"");
                fi.Delete();
            }
        }

        /// <summary>
        /// Hides the service menu and, if forced, kills the service menu application.
        /// </summary>
        /// <param name="force"></param>
        public void CloseServiceMenu(bool force)
        {
            SendMessage(nameof(CloseServiceMenu), $"Request close service menu (force: {force}).");
            logger.LogInformation("Removing cmd.service file if it exists to hide the service menu");

            try
            {
                // While cmd.service exists in PublicFolder the service menu is requested, and
                // removing it is the non-forced close. Errors are logged so the forced kill below
                // still runs.
                if (File.Exists(Path.Combine(this.configuration["PublicFolder"], "cmd.service")))
                {
                    File.Delete(Path.Combine(this.configuration["PublicFolder"], "cmd.service"));
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to remove the service menu file");
            }

            try
            {
                if (force)
                {
                    // pkill -f matches against the full command line, so every process whose
                    // arguments contain HotService is ended.
                    ExecuteAdminBashCommand("pkill -f 'HotService'");
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to execute bash command to force service menu closed");
            }
        }

        /// <summary>
        /// Checks the vending interface version, the service menu version and the machine model against the combinations certified to operate with this software.
        /// </summary>
        /// <exception cref="Exception">The installed combination is not certified.</exception>
        public void DoCertificationCheck()
        {
            // Each certified entry is the UI version, the service version and the machine model,
            // joined by underscores in that order.
            List<string> certifiedVersions = new List<string>();
            certifiedVersions.Add("0.0.51.2_0.0.43.0_670");

            string serviceVersion = GetAssemblyVersion(this.hotServiceExecutable, this.logger);
            string uiVersion = GetAssemblyVersion(this.hotUiExecutable, this.logger);
            string installedVersion = uiVersion + "_" + serviceVersion + "_" + this.vmc;

            if (!certifiedVersions.Contains(installedVersion))
            {
                logger.LogError($"The vending interface version ({uiVersion}) or service menu version ({serviceVersion}) or machine model ({this.vmc}) have not been certified compatible with this software. Contact Northbay Beverage Systems support for assistance.");
                throw new Exception($"The vending interface version ({uiVersion}) or service menu version ({serviceVersion}) or machine model ({this.vmc}) have not been certified compatible with this software. Contact Northbay Beverage Systems support for assistance.");
            }
        }

        /// <summary>
        /// Reconciles the ID in the location CSV with the last known ID in history. If the file
        /// holds the default ID and history holds a different non-empty ID, the file's ID entry is
        /// rewritten to the history ID. A new non-default ID replaces the history ID, and a default
        /// ID with no history ID changes nothing. Every exception is logged and swallowed, so
        /// construction goes on.
        /// </summary>
        public void DoMachineIdCheck()
        {
            try
            {
                logger.LogDebug($"About to do machine ID check.");

                if (this.machineId == this.InstanceHistory.LastMachineId)
                {
                    logger.LogDebug($"Machine ID is unchanged.");
                }
                // if the machine ID is back to the factory default *and* there was previously a known machine ID
                // then set the machine ID back to what it was before
                else if (this.machineId == this.defaultMachineId && this.machineId != this.InstanceHistory.LastMachineId && !String.IsNullOrEmpty(this.InstanceHistory.LastMachineId))
                {
                    logger.LogInformation($"Machine ID is the default ({this.defaultMachineId}). Attempting to change name back to {this.InstanceHistory.LastMachineId}.");
                    FileInfo locationCsvInfo = null;
                    if (this.settingsFiles != null)
                    {
                        // The file is matched by Contains on its name, while the constructor uses
                        // EndsWith on the full path.
                        locationCsvInfo = this.settingsFiles.Where(x => x.Name.Contains($"{CafeCurveFilenames.LocationCsv}", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                    }

                    if (locationCsvInfo != null)
                    {
                        // update the in-memory reference
                        Dictionary<string, string> idxValuesToWrite = DataFileUtilities.GetIdxValues(locationCsvInfo, System.Text.Encoding.Default);
                        // All entries are read so the file can be rebuilt with only the ID entry
                        // changed. If the ID key is absent the file is left alone.
                        if (idxValuesToWrite.ContainsKey($"{nameof(LocationNames.ID)}"))
                        {
                            idxValuesToWrite[$"{nameof(LocationNames.ID)}"] = this.InstanceHistory.LastMachineId;

                            // write the change to file
                            logger.LogDebug($"About to build location CSV content to write to disk.");
                            String newLocationCsvContent = DataFileUtilities.BuildIdxValuesCsvContent(idxValuesToWrite);
                            logger.LogDebug($"About to write location CSV content to write to disk at {locationCsvInfo.FullName}.");
                            // machineId is updated only after the write returns. A write that
                            // throws goes to the catch and leaves both the file and machineId
                            // unchanged.
                            System.IO.File.WriteAllText(locationCsvInfo.FullName, newLocationCsvContent);
                            this.machineId = this.InstanceHistory.LastMachineId;

                            logger.LogInformation($"Machine ID successfully changed back to {this.InstanceHistory.LastMachineId}.");
                        }
                        else
                        {
                            logger.LogError($"The key {nameof(LocationNames.ID)} could not be found in file {CafeCurveFilenames.LocationCsv}. Aborting.");
                        }
                    }
                }
                // If the machine Id has a value at this point and it's not the default id, report the change if there isn't a last known machine ID or this is a different machine ID from last known ID
                else if (this.machineId != InstanceHistory.LastMachineId && this.machineId != this.defaultMachineId)
                {
                    // An empty history ID is reported as a change from the default ID, even when
                    // the previous file value is not known.
                    if (String.IsNullOrEmpty(this.InstanceHistory.LastMachineId))
                    {
                        logger.LogInformation($"Machine ID has changed from {defaultMachineId} to {machineId}. Updating history to reflect change.");
                    }
                    else
                    {
                        logger.LogInformation($"Machine ID has changed from {this.InstanceHistory.LastMachineId} to {this.machineId}. Updating history to reflect change.");
                    }

                    // The history is written only when the ID actually changes, so repeated calls
                    // with the same ID leave the file alone.
                    InstanceHistory.LastMachineId = this.machineId;
                    WriteHistory();
                }
                else
                {
                    logger.LogDebug($"Machine ID is {this.machineId} and last known machine ID is \"{this.InstanceHistory.LastMachineId}\". Aborting with no changes.");
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"Exception while doing machine ID check.");
            }
        }

        /// <summary>
        /// Executes a bash command as root on Linux.
        /// </summary>
        /// <param name="command"></param>
        public void ExecuteAdminBashCommand(string command)
        {
            // Wraps the command in bash -c with sudo -S. The process is started and not waited on,
            // so this returns before the command ends and never sees its exit code or output. On
            // other platforms the command is only logged.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                logger.LogInformation($"Executing bash command as root: {command}");

                // Disposing the Process object at the end of the method releases the handle but
                // does not stop the started command.
                using var proc = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = @"/bin/bash",
                        Arguments = "-c \"echo SUDO_PASSWORD_PLACEHOLDER | sudo -S " + command + "\"",
                        UseShellExecute = false,
                        WorkingDirectory = @"/bin",
                    },
                };

                proc.Start();
            }
            else
            {
                logger.LogWarning($"Request to execute bash command \"{command}\" ignored on non-Linux platform.");
            }
        }

        public void ForceAllClosed()
        {
            SendMessage("ForceAllClosed", $"Forcing all UI applications closed.");
            // pkill -f ends every process whose command line contains FlexManager.
            string command = "pkill -f 'FlexManager'";
            ExecuteAdminBashCommand(command);
        }

        /// <summary>
        /// Get the version of an executable
        /// </summary>
        /// <param name="assemblyFilePath">Absolute path to and including the .exe file name</param>
        /// <param name="logger">This is optional.</param>
        /// <returns>The version of the executable file or "0.0.0.0" if there was a problem.</returns>
        public static string GetAssemblyVersion(string assemblyFilePath, ILogger<Toolset> logger)
        {
            // Returned unchanged when the file is missing, carries no file version attribute, or
            // fails to load.
            string assemblyVersion = "0.0.0.0";

            try
            {
                if (File.Exists(assemblyFilePath))
                {
                    // The Assembly.LoadFile function requires an absolute path to the executable file. However, it will
                    // not throw an error if given an absolute Linux path on a Windows OS.

                    // If we're on windows and the assemblyFilePath starts with "/" we can assume a linux format absolute path was passed.
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && assemblyFilePath.StartsWith("/"))
                    {
                        if (logger != null)
                        {
                            logger.LogWarning($"Absolute path is required to determine version of an assembly ({assemblyFilePath}).  Assuming the path is on the C: drive.");
                        }

                        // This path is almost a Windows-style absolute path.  So, just provide
                        // the Windows drive letter at the beginning of the path string.
                        assemblyFilePath = @"C:" + assemblyFilePath;
                    }

                    // Assembly.LoadFile loads the file into the current process to read
                    // AssemblyFileVersionAttribute. A file that is not a .NET assembly throws and
                    // ends in the catch.
                    var attribute = Assembly.LoadFile(assemblyFilePath).GetCustomAttributes(true)
                     .Where(x => x.GetType() == typeof(AssemblyFileVersionAttribute))
                     .FirstOrDefault() as AssemblyFileVersionAttribute;

                    if (attribute != null)
                    {
                        assemblyVersion = attribute.Version;
                    }
                }
            }
            catch (Exception ex)
            {
                if (logger != null)
                {
                    logger.LogError(ex, $"Unable to read assembly version for file \"{assemblyFilePath}\".");
                }
            }

            return assemblyVersion;
        }

        /// <summary>
        /// Reads the config file line by line and returns the value from the first line that starts
        /// with the ClientID prefix (case-insensitive). It returns empty when the file is missing,
        /// no line matches, or reading fails.
        /// </summary>
        public static string GetTeamViewerId(string globalConfFilePath, ILogger<Toolset> logger)
        {
            string teamviewerId = string.Empty;
            string currentline = string.Empty;

            try
            {
                if (!File.Exists(globalConfFilePath))
                {
                    if (logger != null)
                    {
                        logger.LogError($"Teamviewer config file {globalConfFilePath} does not exist!  Unable to retrieve Teamviewer ID.");
                    }

                    return string.Empty;
                }
                else
                {
                    using (var reader = new StreamReader(globalConfFilePath))
                    {
                        while (!reader.EndOfStream)
                        {
                            currentline = reader.ReadLine();
                            if (currentline.StartsWith("[int32] ClientID = ", StringComparison.OrdinalIgnoreCase))
                            {
                                teamviewerId = currentline.Substring(currentline.IndexOf("=") + 2); // extract the value past " = ". This is hard coded to remove "[int32] ClientID = " and leave just the number.
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (logger != null)
                {
                    logger.LogError(ex, $"Failed to load Teamviewer ID from file \"{globalConfFilePath}\"");
                }
            }

            return teamviewerId;
        }

        /// <summary>
        /// Returns the third asterisk-separated field of the last line that starts with ID1,
        /// because the loop keeps reading after a match. For example, ID1*A*B*C gives B. A missing
        /// file or no such line gives empty. A short matching line throws and is caught, leaving
        /// the value from any earlier match.
        /// </summary>
        public static string GetUcbFirmwareVersion(FileInfo dexFile, ILogger<Toolset> logger = null)
        {

            string output = string.Empty;

            try
            {
                if (!dexFile.Exists)
                {
                    if (logger != null)
                    {
                        logger.LogError($"DEX file {dexFile.Name} does not exist!  Unable to retrieve UCB firmware version.");
                    }

                    return string.Empty;
                }
                else
                {
                    using (var reader = new StreamReader(dexFile.FullName))
                    {
                        while (!reader.EndOfStream)
                        {
                            var line = reader.ReadLine();
                            if (line.StartsWith("ID1", StringComparison.OrdinalIgnoreCase))
                            {
                                output = line.Split(@"*")[2];
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (logger != null)
                {
                    logger.LogError(ex, $"Failed to load UCB firmware version from file \"{dexFile}\".");
                }
            }

            return output;
        }

        /// <summary>
        /// Retrieves a setting value from a specified CSV settings file
        /// </summary>
        /// <param name="idxValuesCsvFile">Settings file containing the setting to be retrieved</param>
        /// <param name="idxName">The name of the setting to be loaded from the file</param>
        /// <returns></returns>
        public string GetIdxValue(FileInfo idxValuesCsvFile, string idxName)
        {
            // Returns empty when the key is absent or the file cannot be read, so callers see a
            // missing file and a missing entry the same way.
            string output = string.Empty;

            try
            {
                // Read as ASCII here, while DoMachineIdCheck reads the location CSV with
                // Encoding.Default.
                Dictionary<string, string> idxValues = DataFileUtilities.GetIdxValues(idxValuesCsvFile, Encoding.ASCII);
                if (idxValues.ContainsKey(idxName))
                {
                    output = idxValues[idxName];
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"Failed to load setting \"{idxName}\" from file \"{idxValuesCsvFile}\"");
            }
            return output;
        }

        public void HardReboot()
        {
            SendMessage(nameof(HardReboot), "Hard reboot requested.");
            // Unlike SoftReboot, which only writes a request file, this runs /sbin/reboot directly
            // through ExecuteAdminBashCommand.
            string command = @"/sbin/reboot";
            ExecuteAdminBashCommand(command);
        }

        /// <summary>
        /// When the file is missing, a fresh History is written at once, seeded with the current
        /// machine ID unless that ID is empty or the default, so DoMachineIdCheck later has an ID
        /// to restore. A read failure gives an empty History in memory without touching the file;
        /// the next WriteHistory then overwrites it.
        /// </summary>
        private void LoadHistory()
        {
            try
            {
                if (File.Exists(this.historyFilename))
                {
                    logger.LogDebug($"Attempting to load history from file \"{this.historyFilename}\".");
                    XmlSerializer xml = new XmlSerializer(typeof(History));
                    using (System.Xml.XmlReader xmlReader = System.Xml.XmlReader.Create(this.historyFilename, new System.Xml.XmlReaderSettings() { IgnoreComments = true }))
                    {
                        this.InstanceHistory = (History)xml.Deserialize(xmlReader);
                    }
                }
                else
                {
                    logger.LogWarning($"History file does not exist (\"{this.historyFilename}\"). Assuming all operations have never been executed.");
                    InstanceHistory = new History();

                    if (!string.IsNullOrEmpty(this.machineId) && this.machineId != this.defaultMachineId)
                    {
                        InstanceHistory.LastMachineId = this.machineId;
                    }

                    this.WriteHistory();
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"Failed to load history");
                InstanceHistory = new History();
            }
        }

        /// <summary>
        /// A missing file is created with default values. A read failure is only logged and leaves
        /// InstanceUserSettings as it was, which during construction is null.
        /// </summary>
        private void LoadUserSettings()
        {
            try
            {
                if (File.Exists(this.userSettingsFilename))
                {
                    logger.LogDebug($"Attempting to load user settings from file \"{this.userSettingsFilename}\"");
                    this.InstanceUserSettings = DataFileUtilities.GetUserSettings(new FileInfo(this.userSettingsFilename), Encoding.Default);
                }
                else
                {
                    logger.LogWarning($"User settings file does not exist (\"{this.userSettingsFilename}\"). Using default values.");
                    this.InstanceUserSettings = new UserSettings();
                    Toolset.WriteUserSettings(this.InstanceUserSettings, new FileInfo(this.userSettingsFilename), logger);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"Failed to load user settings");
            }
        }

        public void OpenServiceMenu()
        {
            SendMessage(nameof(OpenServiceMenu), "Request open service menu.");

            logger.LogInformation("Writing cmd.service file to request display of the service menu.");
            // Writes an empty cmd.service file; its presence is the request and CloseServiceMenu
            // deletes it. A missing PublicFolder makes this throw to the caller.
            File.WriteAllLines(Path.Combine(configuration["PublicFolder"], "cmd.service"), new string[] { });
        }

        /// <summary>
        /// Finds the decounter whose Idx equals the enum member name exactly and refills it by
        /// setting ActualQuantity to MaxQuantity. The whole decounters file is then rebuilt and
        /// rewritten. If no name matches, the file is left untouched.
        /// </summary>
        public void ResetDecounter(DecounterNames decounter)
        {
            FileInfo decountersFile = new FileInfo(configuration["DecountersFile"]);
            List<QuantityItem> quantityItems = DataFileUtilities.GetQuantityItems(decountersFile, System.Text.Encoding.Default);
            QuantityItem decounterToReset = null;

            decounterToReset = quantityItems.Where(x => x.Idx == decounter.ToString()).FirstOrDefault();

            if (decounterToReset != null)
            {
                decounterToReset.ActualQuantity = decounterToReset.MaxQuantity;
                string decountersNewContent = DataFileUtilities.BuildQuantityItemsCsvContent(quantityItems);
                File.WriteAllText(decountersFile.FullName, decountersNewContent);
            }
        }

        /// <summary>
        /// Sends daily action lines numbered above InstanceHistory.LastDailyActionLineNumber. The
        /// first time, with no data file GUID stored, it either uploads a new file or adopts the
        /// GUID of one the middleware already has. After that it appends only the new lines to that
        /// remote file. The stored line number moves forward only after a successful upload or
        /// append, so a failed send is retried from the same point.
        /// </summary>
        public void SendDailyActions()
        {
            string dailyActFilePath = configuration["DailyActFile"];
            StringBuilder dailyActionsJson = new StringBuilder();
            FileInfo dataFileInfo = null;
            bool isPartialUpload = false;

            logger.LogDebug($"About to attempt to send new daily actions.");

            if (!File.Exists(dailyActFilePath))
            {
                logger.LogWarning($"Daily actions file {dailyActFilePath} does not exist. No daily actions will be sent.");
                return;
            }

            logger.LogDebug($"About to parse daily actions from file: {dailyActFilePath}.");
            List<DailyActionItem> dailyActionsInFile = DataFileUtilities.GetDailyActions(new FileInfo(dailyActFilePath), Encoding.ASCII);

            // Fewer parsed items than the stored line number is taken to mean the file was
            // replaced. For example, 5 items with 12 recorded resets the number to 0, so all 5 are
            // sent again.
            if (dailyActionsInFile.Count < InstanceHistory.LastDailyActionLineNumber)
            {
                logger.LogWarning($"It appears the daily actions file ({dailyActFilePath}) has been modified or deleted then re-created.");
                this.InstanceHistory.LastDailyActionLineNumber = 0;
            }

            // build the entries for the lines that need to be sent
            foreach (DailyActionItem item in dailyActionsInFile.Where(x => x.LineNumber > this.InstanceHistory.LastDailyActionLineNumber))
            {
                // Each entry looks like "MM/dd/yyyy": "101000", with one digit per flag in the
                // order below; solid waste and auto clean alone give 101000. Each entry ends in a
                // comma and a newline, so the payload is a run of key-value fragments, not a
                // complete JSON object.
                if (item.Date <= DateTime.Now.Date)
                {
                    dailyActionsJson.Append(@"""" + item.Date.ToString("MM/dd/yyyy") + @""": """);

                    dailyActionsJson.Append(item.EmptiedSolidWaste ? "1" : "0");
                    dailyActionsJson.Append(item.EmptiedLiquidWaste ? "1" : "0");
                    dailyActionsJson.Append(item.AutoCleaned ? "1" : "0");
                    dailyActionsJson.Append(item.ResetCounters ? "1" : "0");
                    dailyActionsJson.Append(item.RefilledProducts ? "1" : "0");
                    dailyActionsJson.Append(item.CheckedCupInventory ? "1" : "0");

                    dailyActionsJson.Append(@"""");
                    dailyActionsJson.AppendLine(",");
                }
                else
                {
                    // A skipped future line is still passed by the line number recorded after a
                    // send, which is the highest in the file, so it is not revisited.
                    logger.LogWarning($"Ignoring daily action line #{item.LineNumber} with invalid future date: {item.Date.ToString("yyyy-MM-dd")}.");
                }
            }

            // An empty GUID means no remote file has been recorded yet.
            if (this.InstanceHistory.DailyActionsDataFileGuid == Guid.Empty)
            {
                dataFileInfo = new FileInfo(Path.Combine(this.baseDirectory, "outbound", CafeCurveFilenames.DailyActionsJson));

                logger.LogInformation($"No local record of the data file GUID for file {CafeCurveFilenames.DailyActionsJson} exists. About to ask middleware if it has the file.");
                List<DataFileMetadataDTO> result = this.middlewareClient.GetDataFileMetadata(this.machineId, CafeCurveFilenames.DailyActionsJson);

                // Only the first metadata entry is used; a missing GUID there means the middleware
                // does not hold the file.
                if (!result[0].DataFileGuid.HasValue)
                {
                    logger.LogInformation($"The file {CafeCurveFilenames.DailyActionsJson} does not exist in middleware.");

                    if (!dataFileInfo.Directory.Exists)
                    {
                        logger.LogInformation($"Creating missing directory: {dataFileInfo.DirectoryName}.");
                        dataFileInfo.Directory.Create();
                    }

                    logger.LogDebug($"About to write JSON data to file {dataFileInfo.FullName}.");
                    // The full pending payload goes into a new file in the outbound directory,
                    // which is then uploaded as the first version of the remote file.
                    System.IO.File.WriteAllText(dataFileInfo.FullName, dailyActionsJson.ToString());

                    logger.LogInformation($"About to upload file {dataFileInfo.FullName} to middleware.");
                    DataFileMetadataDTO metadata = this.middlewareClient.SendDataFile(this.machineId, dataFileInfo);

                    if (metadata.DataFileGuid.HasValue)
                    {
                        logger.LogInformation($"The upload of file {dataFileInfo.FullName} to middleware succeeded as data file GUID {metadata.DataFileGuid}.");
                        InstanceHistory.DailyActionsDataFileGuid = metadata.DataFileGuid.Value;
                        // DefaultIfEmpty makes an empty file record 0 instead of Max throwing on
                        // an empty sequence.
                        InstanceHistory.LastDailyActionLineNumber = dailyActionsInFile.Select(x => x.LineNumber).DefaultIfEmpty().Max();
                        this.WriteHistory();
                    }
                    else
                    {
                        logger.LogError($"The upload of file {dataFileInfo.FullName} to middleware failed.");
                    }
                }
                else
                {
                    logger.LogInformation($"The file {CafeCurveFilenames.DailyActionsJson} exists in middleware as data file GUID {result[0].DataFileGuid}.");
                    InstanceHistory.DailyActionsDataFileGuid = result[0].DataFileGuid.Value;
                    this.WriteHistory();
                    // Adopting an existing remote file leads to an append below even when the
                    // payload is empty.
                    isPartialUpload = true;
                }
            }
            else if (dailyActionsJson.Length > 0)
            {
                isPartialUpload = true;
            }
            else
            {
                logger.LogDebug($"There are no new daily actions to report to middleware. Aborting.");
            }

            if (isPartialUpload)
            {
                logger.LogDebug($"About to append {dailyActionsJson.Length} bytes of data to data file GUID {InstanceHistory.DailyActionsDataFileGuid} in middleware.");
                // The payload is sent as ASCII bytes and appended to the remote file identified by
                // the stored GUID.
                if (this.middlewareClient.SendDataFileAppend(this.machineId, InstanceHistory.DailyActionsDataFileGuid, Encoding.ASCII.GetBytes(dailyActionsJson.ToString())))
                {
                    logger.LogDebug($"Successfully appended {dailyActionsJson.Length} bytes of data to data file GUID {InstanceHistory.DailyActionsDataFileGuid} in middleware.");
                    this.InstanceHistory.LastDailyActionLineNumber = dailyActionsInFile.Select(x => x.LineNumber).DefaultIfEmpty().Max();
                    this.WriteHistory();
                }
                else
                {
                    logger.LogError($"Failed to append {dailyActionsJson.Length} bytes of data to data file GUID {InstanceHistory.DailyActionsDataFileGuid} in middleware.");
                }
            }
        }

        /// <summary>
        /// Submit the decounter csv file
        /// </summary>
        public void SendDecounters()
        {
            // Copies the decounters file into the emptied outbound directory and asks the
            // middleware for its metadata. The copy is uploaded when the middleware lacks the file
            // or holds an older version. The outbound directory is cleared before and after, and
            // LastSendDecounters is stamped whenever the method reaches its end, whether or not
            // anything was uploaded. Exceptions are logged and leave the stamp unchanged.
            string fileName = string.Empty;
            FileInfo fileToSubmitToMiddleware = null;
            FileInfo decountersFileInfo = null;
            try
            {
                logger.LogDebug($"About to attempt to send decounters to middleware.");

                fileName = Path.GetFileName(configuration["DecountersFile"]);

                if (!Directory.Exists(this.baseDirectory + @"outbound"))
                {
                    logger.LogInformation($"Creating missing outbound directory");
                    Directory.CreateDirectory(this.baseDirectory + @"outbound");
                }

                // ensure the outbound directory is clear before attempting to copy any source files to it
                this.ClearOutboundDirectoryFiles();

                FileInfo decountersFile = new FileInfo(configuration["DecountersFile"]);

                if (decountersFile == null)
                {
                    logger.LogError($"The {fileName} entry was not detected in the appsettings.json file. Aborting.");
                    return;
                }

                if (decountersFile.Exists)
                {
                    logger.LogDebug($@"Copying ""{decountersFile.FullName}"" to ""{this.baseDirectory}outbound/{decountersFile.Name}"".");
                    // CopyTo does not overwrite, so it depends on the clearing above; a leftover
                    // copy would make it throw.
                    decountersFile.CopyTo(Path.Combine(this.baseDirectory, "outbound", decountersFile.Name));
                }
                else
                {
                    logger.LogError($@"Copy file failed: file ""{decountersFile.FullName}"" does not exist and will not be processed.");
                    return;
                }

                if (!String.IsNullOrEmpty(this.machineId))
                {
                    logger.LogDebug($"Requesting file metadata from middleware for decounter file {fileName}.");
                    // Each returned entry is checked against its copy in outbound. If several are
                    // flagged, only the last flagged file is uploaded, because the variable is
                    // overwritten each time.
                    foreach (DataFileMetadataDTO fileMetadataDto in this.middlewareClient.GetDataFileMetadata(this.machineId, fileName))
                    {
                        if (File.Exists(Path.Combine(this.baseDirectory, "outbound", fileMetadataDto.Filename)))
                        {
                            decountersFileInfo = new FileInfo(Path.Combine(this.baseDirectory, "outbound", fileMetadataDto.Filename));
                            DateTime remoteFileLastUpdatedUtcMinutes = DateTime.MinValue;

                            // The remote time is treated as UTC and cut to the minute. For
                            // example, 10:42:37 becomes 10:42:00, so a local copy written at
                            // 10:42:10 counts as newer and is uploaded.
                            if (fileMetadataDto.LastUpdated.HasValue)
                            {
                                // cannot match the seconds from the middleware timestamp to a local file timestamp accurately...trim any seconds off for comparing the two
                                remoteFileLastUpdatedUtcMinutes = new DateTime(fileMetadataDto.LastUpdated.Value.Year, fileMetadataDto.LastUpdated.Value.Month, fileMetadataDto.LastUpdated.Value.Day, fileMetadataDto.LastUpdated.Value.Hour, fileMetadataDto.LastUpdated.Value.Minute, 0, DateTimeKind.Utc);
                            }

                            if (fileMetadataDto.LastUpdated == null)
                            {
                                logger.LogInformation($"Middleware does not have the file {fileMetadataDto.Filename}: flagging for upload.");
                                fileToSubmitToMiddleware = new FileInfo(Path.Combine(this.baseDirectory, "outbound", fileMetadataDto.Filename));
                            }
                            else if (remoteFileLastUpdatedUtcMinutes < decountersFileInfo.LastWriteTimeUtc)
                            {
                                logger.LogInformation($"Middleware version of file {fileMetadataDto.Filename} is older than the local copy.: flagging for upload.");
                                fileToSubmitToMiddleware = new FileInfo(Path.Combine(this.baseDirectory, "outbound", fileMetadataDto.Filename));
                            }
                            else
                            {
                                logger.LogDebug($"{fileMetadataDto.Filename}: Local file has same timestamp as middleware");
                            }
                        }
                        else
                        {
                            logger.LogInformation($"File \"{this.baseDirectory}outbound/{fileMetadataDto.Filename}\" does not exist.  Skipping sync attempt.");
                        }
                    }

                    if (fileToSubmitToMiddleware != null)
                    {
                        logger.LogInformation($"About to upload decounters file (" + fileToSubmitToMiddleware.FullName + ") to middleware.");
                        this.middlewareClient.SendDataFile(this.machineId, fileToSubmitToMiddleware);
                    }
                }
                else
                {
                    logger.LogError($"Equipment name was not be determined!  Aborting send decounters operation.");
                }

                // Cleared again so the copy does not stay in outbound for other methods that write
                // there.
                this.ClearOutboundDirectoryFiles();

                this.InstanceHistory.LastSendDecounters = DateTime.UtcNow;
                WriteHistory();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"Exception during send decounters process.");
            }
        }

        /// <summary>
        /// For each decounter with a configured threshold, sends a DecounterLow message when the
        /// remaining percentage is at or below that threshold. Names are matched
        /// case-insensitively, and a threshold of 0 or an unlisted decounter sends nothing. No
        /// record of sent alerts is kept, so a low decounter is reported again on every call; only
        /// the check time is stored.
        /// </summary>
        public void SendDecounterLowAlerts()
        {
            int decounterLowPercent = 0;
            logger.LogDebug($"Checking for decounter low alerts to send.");

            try
            {
                foreach (QuantityItem quantityItem in DataFileUtilities.GetQuantityItems(new FileInfo(configuration["DecountersFile"]), Encoding.Default))
                {
                    switch (quantityItem.Idx.ToLower())
                    {
                        case "decounterwaterfilter":
                            decounterLowPercent = this.InstanceUserSettings.DecounterWaterFilterLowPercent;
                            break;

                        case "decounterbrewerwaste":
                            decounterLowPercent = this.InstanceUserSettings.DecounterBrewerWasteLowPercent;
                            break;

                        case "decounterpaperroll":
                            decounterLowPercent = this.InstanceUserSettings.DecounterPaperRollLowPercent;
                            break;
                        default:
                            decounterLowPercent = 0;
                            break;
                    }

                    // For example, a water filter threshold of 20 with 15.5 remaining sends a
                    // message reading 15.50 in the current culture's number format.
                    if (decounterLowPercent > 0 && quantityItem.PercentageRemaining <= decounterLowPercent)
                    {
                        // Replace is case-sensitive, so only a lowercase decounter prefix is
                        // stripped, leaving a name such as WaterFilter.
                        this.SendMessage($"DecounterLow", $"Decounter {quantityItem.Idx.Replace($"decounter", String.Empty)} is {quantityItem.PercentageRemaining.ToString("N")}% full.");
                    }
                }
                this.InstanceHistory.LastLowDecounterAlertCheck = DateTime.UtcNow;
                this.WriteHistory();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"Error checking for send decounter low alerts to send");
            }
        }

        /// <summary>
        /// Each call blocks the calling thread for half a second after sending, so methods that
        /// send several messages add that delay each time.
        /// </summary>
        public void SendMessage(string subject, string body)
        {
            logger.LogInformation("Sending message " + subject + " " + body);
            // The message is stamped with the current UTC time and the Message type, and it is
            // sent under machineId even when that ID is empty.
            this.middlewareClient.SendMessage(this.machineId, new MessageDTO() { Body = body, MessageTime = DateTime.UtcNow, MessageType = (int)CafeCurveTools.Enums.MessageTypes.Message, Subject = subject });
            Thread.Sleep(500);
        }

        /// <summary>
        /// Sends a heartbeat, checks the clock against the server time that comes back, and runs
        /// any command in the returned payload. The clock check comes first, so a large deviation
        /// throws before any command runs. Without a machine ID nothing is sent.
        /// </summary>
        public void SendHeartbeat()
        {
            if (!string.IsNullOrEmpty(this.machineId))
            {
                logger.LogInformation($"Sending heartbeat [Equipment Name: {this.machineId}]");

                // The local UTC time is sent with the heartbeat and the server's UTC time comes back in its place.
                // If the deviation between the two is greater than the allowed number of minutes, throw an exception.
                DateTime? sentTime = DateTime.UtcNow;
                // sentTime goes out holding local UTC and comes back holding the server's time, or
                // null.
                string payload = this.middlewareClient.SendHeartbeat(this.machineId, ref sentTime);

                if (sentTime.HasValue)
                {
                    TimeSpan? timeSpan = DateTime.UtcNow - sentTime;
                    if (timeSpan.HasValue)
                    {
                        // Both directions are tested. For example, a server 20 minutes ahead gives
                        // a span of -20 minutes, which is beyond -15, so the method throws.
                        if (timeSpan.Value.TotalMinutes > this.maxClockDeviationMinutes || timeSpan.Value.TotalMinutes < -this.maxClockDeviationMinutes)
                        {
                            logger.LogError($"The clock deviation between this equipment and the equipment API server is greater than {this.maxClockDeviationMinutes} minutes. Aborting.");
                            throw new Exception($"The clock deviation between this equipment and the equipment API server is greater than {this.maxClockDeviationMinutes} minutes. Aborting.");
                        }
                    }
                }

                if (!string.IsNullOrEmpty(payload))
                {
                    logger.LogInformation($"Heartbeat contained payload: {payload}");
                    // The payload must be a flat JSON object of strings; only its Command key is
                    // read.
                    Dictionary<string, string> heartbeatResponse = JsonConvert.DeserializeObject<Dictionary<string, string>>(payload);
                    if (heartbeatResponse.ContainsKey("Command"))
                    {
                        switch (heartbeatResponse["Command"])
                        {
                            case "HardReboot":
                                this.HardReboot();
                                break;
                            case "SoftReboot":
                                this.SoftReboot();
                                break;
                            case "OpenServiceMenu":
                                this.OpenServiceMenu();
                                break;
                            case "CloseServiceMenu":
                                this.CloseServiceMenu(false);
                                break;
                            case "CloseServiceMenuForce":
                                this.CloseServiceMenu(true);
                                break;
                            case "ForceAllClosed":
                                this.ForceAllClosed();
                                break;
                            // Each reset rewrites the local file and then resends it, so the
                            // refilled value reaches the middleware through the timestamp
                            // comparison in SendDecounters.
                            case "ResetBrewerWasteDecounter":
                                this.SendMessage("ResetDecntr", "Reset brewer waste decounter requested.");
                                this.ResetDecounter(DecounterNames.decounterBrewerWaste);
                                this.SendDecounters();
                                break;
                            case "ResetPaperRollDecounter":
                                this.SendMessage("ResetDecntr", "Reset paper roll decounter requested.");
                                this.ResetDecounter(DecounterNames.decounterPaperRoll);
                                this.SendDecounters();
                                break;
                            case "ResetWaterFilterDecounter":
                                this.SendMessage("ResetDecntr", "Reset water filter decounter requested.");
                                this.ResetDecounter(DecounterNames.decounterWaterfilter);
                                this.SendDecounters();
                                break;
                            case "SendDecounters":
                                this.SendMessage(nameof(SendDecounters), "Send decounters requested.");
                                this.SendDecounters();
                                break;
                            case "SyncSettings":
                                // Forces a remote comparison even when no local change has been
                                // detected.
                                this.CheckForSettingsChanges(true);
                                break;
                            default:
                                logger.LogError($"Unknown command {heartbeatResponse["Command"]} received");
                                break;
                        }
                    }
                }
            }
            else
            {
                logger.LogError($"Unable to determine the machineId.  Aborting heartbeat.");
            }
        }

        /// <summary>
        /// Send metadata to middleware if it has changed since the last check.
        /// </summary>
        public void SendMetadata()
        {
            // Gathers the UI, service, firmware and client versions plus the ID from
            // GetTeamViewerId. They are sent only when their MD5 hash differs from the one stored
            // after the last successful send.
            if (!String.IsNullOrEmpty(this.machineId))
            {
                string uiVersion = GetAssemblyVersion(this.hotUiExecutable, this.logger);
                string serviceVersion = GetAssemblyVersion(this.hotServiceExecutable, this.logger);
                // Version of the assembly that contains Toolset, taken from its assembly name
                // rather than from a file version attribute.
                string clientVersion = this.GetType().Assembly.GetName().Version.ToString();

                string teamviewerId = GetTeamViewerId(configuration["TeamViewerConfigFile"], this.logger);
                string varsCsvPath = this.settingsFiles.Where(x => x.Name.EndsWith(CafeCurveFilenames.VarsCsv)).FirstOrDefault().FullName;
                string ucbVersion = GetUcbFirmwareVersion(new FileInfo(this.dexFilename), this.logger);

                try
                {
                    // The copy goes to a relative path in the current directory, and the fallback
                    // revision is read from it before it is deleted. A failed copy ends the method
                    // without sending anything.
                    File.Copy(varsCsvPath, CafeCurveFilenames.VarsCsv); // copy the file to the app directory
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, $"Unable to copy \"{varsCsvPath}\"");
                    return;
                }

                // If the file version is empty or unknown ("0.0.0.0"), use the "revision" value from VARS.CSV instead.
                if (string.IsNullOrEmpty(uiVersion) || uiVersion == "0.0.0.0")
                {
                    uiVersion = this.GetIdxValue(new FileInfo(CafeCurveFilenames.VarsCsv), nameof(VarNames.revision));
                }

                try
                {
                    File.Delete(CafeCurveFilenames.VarsCsv); // Now, we can delete the temp file
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, $"Unable to delete copy of \"{CafeCurveFilenames.VarsCsv}\"");
                }

                // The four version fields hold the UI, service, firmware and client versions, in
                // that order.
                MetadataDTO metadata = new MetadataDTO() { TeamViewerId = teamviewerId, Version = uiVersion, Version2 = serviceVersion, Version3 = ucbVersion, Version4 = clientVersion };
                string metadataJson = JsonConvert.SerializeObject(metadata);
                string metadataHash = EncryptionTools.GetMd5Hash(Encoding.ASCII.GetBytes(metadataJson));

                // The hash is stored only after the middleware accepts the data, so a failed send
                // keeps the old hash and is retried on the next call.
                if (metadataHash != InstanceHistory.LastMetadataHash)
                {
                    logger.LogInformation("Equipment metadata has changed since last check. Sending changed metadata to middleware [Name: " + this.machineId + "] [TeamViewer ID: " + teamviewerId + "] [Version: " + uiVersion + "] [Version2: " + serviceVersion + "] [Version3: " + ucbVersion + "] [Version4: " + clientVersion + "].");
                    if (this.middlewareClient.SendMetadata(this.machineId, metadata))
                    {
                        logger.LogInformation("Middleware successfully received metadata update. Recording metadata hash to local history file.");
                        InstanceHistory.LastMetadataHash = metadataHash;
                        WriteHistory();
                    }
                    else
                    {
                        logger.LogError($"Middleware failed to receive metadata update!");
                    }
                }
                else
                {
                    logger.LogDebug($"Equipment metadata has not changed since last check. Skipping metadata update.");
                }
            }
            else
            {
                logger.LogError($"Unable to determine the machineId.  Aborting metadata update.");
            }
        }

        public bool SendPing()
        {
            bool resultPing = this.middlewareClient.SendPing();
            logger.LogInformation($"Ping successful: {resultPing}");
            return resultPing;
        }

        /// <summary>
        /// Reports sales in the debug trace file that are newer than
        /// InstanceHistory.LastRecordedSale. It parses a copy in the outbound directory and keeps
        /// each sell line that is followed by a finalize line, mapping its selection to a beverage
        /// from the current settings. Sales are then sent oldest first in batches of ten, and
        /// LastRecordedSale moves forward after each accepted batch.
        /// </summary>
        public void SendSales()
        {
            DateTime sellTime = DateTime.SpecifyKind(InstanceHistory.LastRecordedSale, DateTimeKind.Utc);
            List<KeyValuePair<DateTime, string>> linesSortedByKey = new List<KeyValuePair<DateTime, string>>();
            CafeCurveSettings settings = DataFileUtilities.ReadSettings(this.settingsFiles);
            string debugFileOriginal = this.configuration["DebugFile"];
            string debugFileTemp = string.Empty;
            string sellLine = string.Empty;
            List<SaleDTO> soldItems = new List<SaleDTO>();
            DateTime lineTime = DateTime.MinValue;

            logger.LogDebug($"Checking for sales newer than {sellTime} {sellTime.Kind} to report to middleware.");

            // create copy of the debug trace file
            try
            {
                // The original debug file is parsed through a copy. Any earlier copy is deleted
                // first because File.Copy does not overwrite; if the copy fails, nothing is sent.
                debugFileTemp = Path.Combine(this.baseDirectory, "outbound", Path.GetFileName(debugFileOriginal));

                if (!Directory.Exists(Path.GetDirectoryName(debugFileTemp)))
                {
                    logger.LogInformation($"Creating missing directory: {Path.GetDirectoryName(debugFileTemp)}.");
                    Directory.CreateDirectory(Path.GetDirectoryName(debugFileTemp));
                }

                if (File.Exists(debugFileTemp))
                {
                    logger.LogDebug($"Deleting previous temp file: {debugFileTemp}.");
                    File.Delete(debugFileTemp);
                }

                logger.LogDebug($"Copying file {debugFileOriginal} to {debugFileTemp}.");
                File.Copy(debugFileOriginal, debugFileTemp);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"Unable to copy the debug file. Sales processing aborted!");
                return;
            }

            // read all the sales lines in the debug file
            try
            {
                logger.LogDebug($"About to parse debug file ({debugFileTemp}) for new sales.");
                // The loop below treats the pair after a sell line as the line that followed it,
                // so it depends on the order these pairs come back in.
                linesSortedByKey = DataFileUtilities.GetSalesLines(new FileInfo(debugFileTemp));
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"Exception parsing debug file ({debugFileOriginal}). Send sales aborted!");
                return;
            }

            // delete the temp file
            try
            {
                logger.LogDebug($"Deleting temp file: {debugFileTemp}.");
                File.Delete(debugFileTemp);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"Exception deleting file: {debugFileTemp}.");
            }

            // iterate through sale lines looking for sell lines after the date time of the last recorded sale
            try
            {
                for (int i = 0; i < linesSortedByKey.Count; i++)
                {
                    // Line times are taken as local time and converted to UTC for comparison with
                    // the stored UTC sale time.
                    lineTime = DateTime.SpecifyKind(linesSortedByKey[i].Key, DateTimeKind.Local);
                    sellLine = linesSortedByKey[i].Value;
                    // A sell line starts with the control character 0x02. If it is the last pair
                    // it is not counted yet; LastRecordedSale does not pass it, so a later run
                    // examines it again.
                    if (sellLine.StartsWith("\x02" + "sell;") && lineTime.ToUniversalTime() > sellTime && i + 1 < linesSortedByKey.Count)
                    {
                        // a sale only counts when the following line finalizes it
                        if (linesSortedByKey[i + 1].Value.StartsWith(@"LoadForm: finalize"))
                        {
                            // After the 0x02 prefix, fields are separated by semicolons: command,
                            // selection and price in cents. For example, sell;12;150 gives
                            // selection 12 and a price of 1.50.
                            string[] split = sellLine.Split(@";");
                            var selection = split[1];
                            var priceInCents = split[2];

                            string productName = string.Empty;
                            string productCode = string.Empty;
                            decimal price = Convert.ToDecimal(priceInCents) * .01M;

                            // A cup 1 match takes priority over cup 2, and a selection matching
                            // neither beverage list is skipped without being reported.
                            Beverage selectionBeverage1 = settings.Beverages.Where(b => b.Cup1Dex == selection).FirstOrDefault();
                            Beverage selectionBeverage2 = settings.Beverages.Where(b => b.Cup2Dex == selection).FirstOrDefault();
                            if (selectionBeverage1 != null)
                            {
                                // A literal backslash-n sequence in the name is replaced by a
                                // space: 8 ounces and Hot\nCocoa give 8oz Hot Cocoa.
                                productName = $"{settings.Cup1.Ounces.ToString()}oz {selectionBeverage1.Name.Replace($@"\n", " ")}";
                                productCode = selectionBeverage1.Idx;
                            }
                            else
                            {
                                if (selectionBeverage2 == null)
                                {
                                    continue;
                                }

                                productName = $"{settings.Cup2.Ounces.ToString()}oz {selectionBeverage2.Name.Replace($@"\n", " ")}";
                                productCode = selectionBeverage2.Idx;
                            }

                            // The transaction ID is the UTC time to the second, so two sales in
                            // the same second share an ID.
                            logger.LogDebug($"Found transaction ID {lineTime.ToUniversalTime().ToString("yyyyMMddHHmmss")} to be transmitted.");
                            soldItems.Add(new SaleDTO()
                            {
                                BadgeNum = null,
                                DepositTotal = 0.0M,
                                Discount = 0.0M,
                                DiscountTax = 0.0M,
                                DiscountTotal = 0.0M,
                                Fee = 0.0M,
                                FeeTax = 0.0M,
                                FeeTotal = 0.0M,
                                GrandTotal = price,
                                PaymentTypeId = null,
                                ProductsTotal = price,
                                ProductTotal = price,

                                SaleItems = new List<SaleItemDTO>() {
                                    new SaleItemDTO() { Price = price, ProductCode = productCode, ProductName = productName, Quantity = 1 }
                                },
                                TaxTotal = 0.0M,
                                TieredPricing = false,
                                TransactionDate = lineTime.ToUniversalTime(),
                                TransactionId = lineTime.ToUniversalTime().ToString("yyyyMMddHHmmss"),
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"Exception parsing sales log entries. Send sales aborted!");
                return;
            }

            // submit sold items to middleware
            logger.LogDebug($"There are {soldItems.Count} new sales to report to middleware.");

            if (soldItems.Count > 0)
            {
                // sort the sold items by date/time of sale
                soldItems.Sort((x, y) => x.TransactionDate.CompareTo(y.TransactionDate));

                // 23 sales, for example, go out as batches of 10, 10 and 3. Each batch is a lazy
                // Skip/Take query over the sorted list and is re-evaluated by every Count and
                // ToList call.
                int i = 0;
                int take = 10;
                var currentBatch = soldItems.Skip(i).Take(take);
                while (currentBatch.Count() > 0)
                {
                    logger.LogDebug($"About to send {currentBatch.Count()} sales to middleware.");
                    if (this.middlewareClient.SendSales(this.machineId, currentBatch.ToList()))
                    {
                        logger.LogInformation($"Successfully sent {currentBatch.Count()} sales to middleware.");
                        // Storing the newest time after each accepted batch means a later failure
                        // leaves only the unsent batches for the next run.
                        InstanceHistory.LastRecordedSale = currentBatch.Select(x => x.TransactionDate).Max();
                        WriteHistory();

                        i = i + take;
                        currentBatch = soldItems.Skip(i).Take(take);
                    }
                    else
                    {
                        logger.LogError($"Failed to send {currentBatch.Count()} sales to middleware. See other log entries for possible failure reason(s).");
                        // Take(0) on the current query yields nothing and ends the loop; the
                        // unsent sales stay newer than LastRecordedSale.
                        currentBatch = currentBatch.Take(0); // empty the contents of currentBatch to break the loop
                    }
                }
            }
        }

        public void SoftReboot()
        {
            this.SendMessage(nameof(SoftReboot), "Soft reboot requested.");
            logger.LogInformation("Writing cmd.reboot file to request machine reboot");
            // Writes an empty cmd.reboot file to PublicFolder instead of running a command, and
            // returns as soon as the file is written.
            File.WriteAllLines(Path.Combine(configuration["PublicFolder"], "cmd.reboot"), new string[] { });
        }

        /// <summary>
        /// Uploads the local settings to middleware.
        /// </summary>
        /// <param name="localSettings"></param>
        public void UpdateRemoteSettings(CafeCurveSettings localSettings)
        {
            // setup copying of local settings file to outbound directory
            string localSettingsFilePath = Path.Combine(this.baseDirectory, "outbound", CafeCurveFilenames.SettingsJson);

            // ensure there is not a settings file already
            if (File.Exists(localSettingsFilePath))
            {
                // A leftover file is removed so the upload carries only the settings serialized
                // below.
                logger.LogDebug($"File \"{localSettingsFilePath}\" exists. About to delete it.");
                File.Delete(localSettingsFilePath);
            }

            // ensure the existence of the outbound directory
            if (!Directory.Exists(Path.GetDirectoryName(localSettingsFilePath)))
            {
                logger.LogInformation($"Directory \"{Path.GetDirectoryName(localSettingsFilePath)}\" does not exist. Attempting to create it.");
                Directory.CreateDirectory(Path.GetDirectoryName(localSettingsFilePath));
            }

            // write the local settings to file in the outbound directory
            logger.LogDebug($"About to write settings to file \"{localSettingsFilePath}\".");
            // StreamWriter creates the file fresh and writes the JSON with its default UTF-8
            // encoding.
            using (StreamWriter sw = new StreamWriter(localSettingsFilePath))
            {
                sw.Write(JsonConvert.SerializeObject(localSettings));
            }

            logger.LogInformation($"About to upload file \"{CafeCurveFilenames.SettingsJson}\" to middleware.");
            // A null result or a missing GUID counts as a failed upload and sends no message. No
            // history is changed here either way.
            DataFileMetadataDTO metadata = this.middlewareClient.SendDataFile(this.machineId, new FileInfo(localSettingsFilePath));

            if (metadata != null && metadata.DataFileGuid.HasValue)
            {
                logger.LogInformation($"The settings file was uploaded middleware successfully as data file guid {metadata.DataFileGuid}.");
                SendMessage("SyncSettings", "Settings changes made at the equipment were uploaded to FMS.");
            }
            else
            {
                logger.LogError($"The upload of the settings file to middleware failed.");
            }
        }

        /// <summary>
        /// Writes InstanceHistory over the history file with no XML declaration and an empty
        /// namespace mapping, so the root element carries no xmlns attributes. Failures are only
        /// logged, which leaves the in-memory history ahead of the file.
        /// </summary>
        private void WriteHistory()
        {
            try
            {
                logger.LogDebug($"Attempting to write history to file \"{this.historyFilename}\"");
                XmlSerializer xml = new XmlSerializer(typeof(History));
                System.Xml.XmlWriterSettings xmlWriterSettings = new System.Xml.XmlWriterSettings { OmitXmlDeclaration = true };
                using (System.Xml.XmlWriter xmlWriter = System.Xml.XmlWriter.Create(this.historyFilename, xmlWriterSettings))
                {
                    XmlSerializerNamespaces xmlSerializerNamespaces = new XmlSerializerNamespaces();
                    xmlSerializerNamespaces.Add(string.Empty, string.Empty);
                    xml.Serialize(xmlWriter, this.InstanceHistory, xmlSerializerNamespaces);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"Failed to write history");
            }
        }

        /// <summary>
        /// Creates the parent directory if needed and writes the XML from ToXml. With a null
        /// logger, any failure passes without a trace.
        /// </summary>
        public static void WriteUserSettings(UserSettings userSettings, FileInfo userSettingsFile, ILogger<Toolset> logger = null)
        {
            try
            {
                if (logger != null)
                {
                    logger.LogDebug($"Attempting to write user settings to file \"{userSettingsFile.FullName}\".");
                }

                if (!userSettingsFile.Directory.Exists)
                {
                    userSettingsFile.Directory.Create();
                }

                using (StreamWriter sw = new StreamWriter(userSettingsFile.FullName))
                {
                    sw.Write(userSettings.ToXml());
                }
            }
            catch (Exception ex)
            {
                if (logger != null)
                {
                    logger.LogError(ex, $"Failed to write user settings file.");
                }
            }
        }
    }

    #endregion
}
