/*
 * Settable property bag of per-run markers: last send and check times, last seen settings and
 * metadata hashes, last machine id, and a daily-actions file Guid paired with a line number.
 */
using CafeCurveTools;
using CafeCurveTools.Entities;
using CafeCurveTools.Enums;
using Middleware.DataModel.DTO;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Dynamic;
using System.Xml.Serialization;

namespace CafeCurveClient
{
  public class History
  {
    public History()
    {
      DailyActionsDataFileGuid = Guid.Empty;
      LastDailyActionLineNumber = 0;
      LastLocalSettingsChange = DateTime.MinValue;
      LastLowDecounterAlertCheck = DateTime.MinValue;
      LastMachineId = string.Empty;
      LastMetadataHash = string.Empty;
      LastRecordedSale = DateTime.MinValue;
      LastSendDecounters = DateTime.MinValue;
      LastSettingsHash = string.Empty;
    }

    public DateTime LastSendDecounters { get; set; }
    public DateTime LastLowDecounterAlertCheck { get; set; }
    public DateTime LastLocalSettingsChange { get; set; }
    public DateTime LastRecordedSale { get; set; }
    public string LastSettingsHash { get; set; }
    public string LastMetadataHash { get; set; }
    public Guid DailyActionsDataFileGuid { get; set; }
    public int LastDailyActionLineNumber { get; set; }
    public string LastMachineId { get; set; }
  }
}
