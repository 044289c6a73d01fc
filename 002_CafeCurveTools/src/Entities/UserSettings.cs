/*
 * Decounter thresholds and alert frequencies that can be turned into namespace-free XML, with
 * equality based on that XML. DoLowDecounterCheck derives from the stored values and is not itself
 * serialized, since XmlSerializer writes only read-write properties.
 */
using CafeCurveTools.Entities;
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace CafeCurveTools.Entities
{
    [Serializable()]
    public class UserSettings
    {
        /// <summary>
        /// All five values start at 0, so DoLowDecounterCheck is false until a frequency and a
        /// threshold are set.
        /// </summary>
        public UserSettings()
        {
            DecounterBrewerWasteLowPercent= 0;
            DecounterPaperRollLowPercent = 0;
            DecounterWaterFilterLowPercent = 0;
            LowDecounterAlertFrequencyHours = 0;
            SendDecountersFrequencyHours = 0;
        }
        public int DecounterWaterFilterLowPercent { get; set; }
        public int DecounterBrewerWasteLowPercent { get; set; }
        public int DecounterPaperRollLowPercent { get; set; }
        public int LowDecounterAlertFrequencyHours { get; set; }
        public int SendDecountersFrequencyHours { get; set; }

        public bool DoLowDecounterCheck {
            get
            { 
                // Needs a positive alert frequency and at least one positive threshold: frequency
                // 4 with paper roll 10 gives true, while frequency 0 gives false whatever the
                // thresholds.
                if (LowDecounterAlertFrequencyHours > 0)
                {
                    if (DecounterBrewerWasteLowPercent > 0 || DecounterPaperRollLowPercent > 0 || DecounterWaterFilterLowPercent > 0)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public string ToXml()
        {
            
            var serializer = new XmlSerializer(typeof(UserSettings));

            var xmlSettings = new XmlWriterSettings();
            // Dropping the declaration and registering an empty prefix keep the output to the bare
            // UserSettings element, without xsi or xsd namespace attributes.
            xmlSettings.OmitXmlDeclaration = true;
            using (var sww = new StringWriter())
            {
                using (XmlWriter writer = XmlWriter.Create(sww, xmlSettings))
                {
                    XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
                    ns.Add(string.Empty, string.Empty);
                    serializer.Serialize(writer, this, ns);
                    return sww.ToString(); // Your XML
                }
            }
        }
        public override bool Equals(object obj)
        {
            if (obj == null || obj.GetType() != typeof(UserSettings))
            {
                return false;
            }
            else if (ToXml() == ((UserSettings)obj).ToXml())
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Combines the five integers that the XML holds, so settings that are equal by XML hash
        /// alike.
        /// </summary>
        public override int GetHashCode()
        {
            return HashCode.Combine(DecounterWaterFilterLowPercent, DecounterBrewerWasteLowPercent, DecounterPaperRollLowPercent, LowDecounterAlertFrequencyHours, SendDecountersFrequencyHours);
        }
    }
}
