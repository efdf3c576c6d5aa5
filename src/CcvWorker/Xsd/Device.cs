/*
 * Maps the OPI device messages to classes that XmlSerializer reads and writes. A DeviceRequest
 * holds one Output, which holds printable text lines and an electronic-journal record of a card, a
 * transaction and its amount. A DeviceResponse has the same two ids and, in its Output, only the
 * output target. AnonymousType keeps the nested types from having schema type names of their own,
 * so each is bound only through the element that holds it.
 */
namespace Brarovo.Front.Api.CcvPaymentPlugin.CcvWorker.Xsd
{
    using System.Collections.Generic;
    using System.Globalization;
    using System.Xml.Serialization;

    [XmlType(AnonymousType = true, Namespace = OpiNamespace.Value)]
    [XmlRoot(Namespace = OpiNamespace.Value, IsNullable = false)]
    public class DeviceRequest
    {
        public DeviceRequestOutput Output { get; set; }

        [XmlAttribute]
        public string WorkstationID { get; set; }

        [XmlAttribute]
        public string RequestID { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = OpiNamespace.Value)]
    public class DeviceRequestOutput
    {
        /// <summary>
        /// With XmlElement on the list, each line is its own TextLine element directly inside
        /// Output, with no wrapping element, and the lines keep their list order.
        /// </summary>
        [XmlElement("TextLine")]
        public List<DeviceRequestOutputTextLine> TextLine { get; set; }

        [XmlElement("E-Journal")]
        public DeviceRequestOutputEJournal EJournal { get; set; }

        /// <summary>
        /// An enum attribute with no Specified partner is always written, so a target that was
        /// never set goes out as CashierDisplay, the first member.
        /// </summary>
        [XmlAttribute]
        public EnumOutDeviceTargetResponse OutDeviceTarget { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = OpiNamespace.Value)]
    public class DeviceRequestOutputTextLine
    {
        [XmlAttribute]
        public EnumFontSize Height { get; set; }

        /// <summary>
        /// XmlSerializer writes Height only when this is true, and sets it when it reads a Height
        /// attribute. Without it every line would carry Height="Double", the only and default
        /// member of EnumFontSize.
        /// </summary>
        [XmlIgnore]
        public bool HeightSpecified { get; set; }

        [XmlAttribute]
        public EnumFontSize Width { get; set; }

        [XmlIgnore]
        public bool WidthSpecified { get; set; }

        /// <summary>
        /// Null for a blank line.
        /// </summary>
        [XmlText]
        public string Value { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = OpiNamespace.Value)]
    public class DeviceRequestOutputEJournal
    {
        public DeviceRequestOutputEJournalCardInfo CardInfo { get; set; }

        public DeviceRequestOutputEJournalTransactionInfo TransactionInfo { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = OpiNamespace.Value)]
    public class DeviceRequestOutputEJournalCardInfo
    {
        [XmlAttribute]
        public string CardNumber { get; set; }

        [XmlAttribute]
        public string CardLabelName { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = OpiNamespace.Value)]
    public class DeviceRequestOutputEJournalTransactionInfo
    {
        public DeviceRequestOutputEJournalTransactionInfoTotalAmount TotalAmount { get; set; }

        [XmlAttribute]
        public string AuthorisationCode { get; set; }

        [XmlAttribute]
        public string DateAndTime { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = OpiNamespace.Value)]
    public class DeviceRequestOutputEJournalTransactionInfoTotalAmount
    {
        [XmlAttribute]
        public string Currency { get; set; }

        [XmlIgnore]
        public decimal? Value { get; set; }

        /// <summary>
        /// The amount as it travels; XmlSerializer can't put a nullable into text, so Value is read
        /// and written through this.
        /// </summary>
        [XmlText]
        public string ValueText
        {
            // A null Value gives null, which XmlSerializer writes as no text. A decimal keeps its
            // scale, so 12.50m goes out as "12.50".
            get { return Value?.ToString(CultureInfo.InvariantCulture); }
            // Empty or whitespace text becomes null. Other text is read with the invariant culture
            // and NumberStyles.Number, so "1,234.50" gives 1234.50, while text that is not a
            // number throws FormatException from decimal.Parse.
            set { Value = string.IsNullOrWhiteSpace(value) ? (decimal?)null : decimal.Parse(value, NumberStyles.Number, CultureInfo.InvariantCulture); }
        }
    }

    [XmlType(AnonymousType = true, Namespace = OpiNamespace.Value)]
    [XmlRoot(Namespace = OpiNamespace.Value, IsNullable = false)]
    public class DeviceResponse
    {
        public DeviceResponseOutput Output { get; set; }

        [XmlAttribute]
        public string WorkstationID { get; set; }

        [XmlAttribute]
        public string RequestID { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = OpiNamespace.Value)]
    public class DeviceResponseOutput
    {
        [XmlAttribute]
        public EnumOutDeviceTargetResponse OutDeviceTarget { get; set; }
    }
}
