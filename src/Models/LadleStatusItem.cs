/*
 * Plain data holder for one ladle row, filled by the helper's row mapping and read back when
 * building the XML.
 */
namespace LadleStatusXmlWriter.Models
{
    public class LadleStatusItem
    {
        public int Number { get; set; }

        public string State { get; set; } = string.Empty;

        public int HeatsOnBarrel { get; set; }
        public int HeatsOnSlagLine { get; set; }
        public int MinutesOnBarrel { get; set; }
        public int MinutesOnSlagLine { get; set; }
    }
}
