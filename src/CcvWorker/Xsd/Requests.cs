/*
 * Maps the two OPI request messages to classes that XmlSerializer writes. CardServiceRequest
 * carries point-of-sale data and a total amount, while ServiceRequest carries point-of-sale data
 * with a shift date and no amount. Both name their kind through RequestType, an EnumRequestType
 * written by member name.
 */
namespace Brarovo.Front.Api.CcvPaymentPlugin.CcvWorker.Xsd
{
    using System.Xml.Serialization;

    [XmlType(AnonymousType = true, Namespace = OpiNamespace.Value)]
    [XmlRoot(Namespace = OpiNamespace.Value, IsNullable = false)]
    public class CardServiceRequest
    {
        public CardServiceRequestPOSdata POSdata { get; set; }

        public CardServiceRequestTotalAmount TotalAmount { get; set; }

        /// <summary>
        /// Always written, as the member name; for example PaymentRefund gives
        /// RequestType="PaymentRefund".
        /// </summary>
        [XmlAttribute]
        public EnumRequestType RequestType { get; set; }

        [XmlAttribute]
        public string WorkstationID { get; set; }

        [XmlAttribute]
        public string RequestID { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = OpiNamespace.Value)]
    public class CardServiceRequestPOSdata
    {
        /// <summary>
        /// Null strings here are left out of the XML, since IsNullable is not set.
        /// </summary>
        public string POSTimeStamp { get; set; }

        public string ShiftNumber { get; set; }

        /// <summary>
        /// EnumPrinterStatus has only Available, and value-type elements are always written, so
        /// this status and the next two always go out as Available.
        /// </summary>
        public EnumPrinterStatus PrinterStatus { get; set; }

        [XmlElement("E-JournalStatus")]
        public EnumPrinterStatus EJournalStatus { get; set; }

        public EnumPrinterStatus JournalPrinterStatus { get; set; }

        public string ApprovalCode { get; set; }

        [XmlAttribute]
        public string LanguageCode { get; set; }

        /// <summary>
        /// Always present, written as "true" or "false", and false when not set.
        /// </summary>
        [XmlAttribute]
        public bool RequestTransactionInformation { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = OpiNamespace.Value)]
    public class CardServiceRequestTotalAmount
    {
        [XmlAttribute]
        public string Currency { get; set; }

        /// <summary>
        /// Not nullable, so an amount is always written. Invariant formatting keeps the scale, so
        /// 7.50m gives "7.50".
        /// </summary>
        [XmlText]
        public decimal Value { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = OpiNamespace.Value)]
    [XmlRoot(Namespace = OpiNamespace.Value, IsNullable = false)]
    public class ServiceRequest
    {
        public ServiceRequestPOSdata POSdata { get; set; }

        [XmlAttribute]
        public EnumRequestType RequestType { get; set; }

        [XmlAttribute]
        public string WorkstationID { get; set; }

        [XmlAttribute]
        public string RequestID { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = OpiNamespace.Value)]
    public class ServiceRequestPOSdata
    {
        public string POSTimeStamp { get; set; }

        public string ShiftNumber { get; set; }

        public string DateOfShift { get; set; }

        public EnumPrinterStatus PrinterStatus { get; set; }

        [XmlElement("E-JournalStatus")]
        public EnumPrinterStatus EJournalStatus { get; set; }

        public EnumPrinterStatus JournalPrinterStatus { get; set; }

        [XmlAttribute]
        public string LanguageCode { get; set; }
    }
}
