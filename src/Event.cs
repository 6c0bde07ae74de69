/*
 * Loads a list of public events from an XML source and flattens it. The four attributed classes
 * mirror the nesting ausgovEvents, jurisdiction, events, event, and XmlSerializer fills them from
 * the reader opened on GlobalConfig.GovEventsLocation. GetGovEvents then joins every
 * jurisdiction's events, in document order, into one list.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

namespace YearlyTimerSetup.GovEvents
{
    [XmlRoot(ElementName = "event")]
    public class Event
    {
        [XmlElement(ElementName = "rawDate")]
        public string RawDate { get; set; }
        [XmlElement(ElementName = "date")]
        public string Date { get; set; }
        [XmlElement(ElementName = "holidayTitle")]
        public string HolidayTitle { get; set; }
        /// <summary>
        /// Jurisdiction and Year are read from attributes on each event element, while the other
        /// fields are child elements; all values stay as unparsed strings.
        /// </summary>
        [XmlAttribute(AttributeName = "jurisdiction")]
        public string Jurisdiction { get; set; }
        [XmlAttribute(AttributeName = "year")]
        public string Year { get; set; }
    }

    [XmlRoot(ElementName = "events")]
    public class Events
    {
        [XmlElement(ElementName = "event")]
        public List<Event> Event { get; set; }
    }

    [XmlRoot(ElementName = "jurisdiction")]
    public class Jurisdiction
    {
        [XmlElement(ElementName = "jurisdictionName")]
        public string JurisdictionName { get; set; }
        [XmlElement(ElementName = "dateUpdated")]
        public string DateUpdated { get; set; }
        [XmlElement(ElementName = "events")]
        public Events Events { get; set; }
    }

    [XmlRoot(ElementName = "ausgovEvents")]
    public class AusgovEvents
    {
        [XmlElement(ElementName = "jurisdiction")]
        public List<Jurisdiction> Jurisdiction { get; set; }
    }

    public class GovEventsHelper
    {
        public static List<Event> GetGovEvents()
        {
            List<Event> l = new List<Event>();

            using (XmlReader reader = XmlReader.Create(GlobalConfig.GovEventsLocation))
            {
                AusgovEvents document = (AusgovEvents)new XmlSerializer(typeof(AusgovEvents)).Deserialize(reader);
                foreach (Jurisdiction jurisdiction in document.Jurisdiction)
                {
                    // A jurisdiction with no events element leaves Events null, and this line then
                    // throws; the using block disposes the reader either way.
                    l.AddRange(jurisdiction.Events.Event);
                }
            }

            return l;
        }
    }
}
