/*
 * Maps the OPI response messages to classes that XmlSerializer reads. CardServiceResponse holds
 * its tenders, each with an amount, an authorisation and receipt text. ServiceResponse holds a
 * reconciliation with totals per card circuit. Each root carries a RequestID and an OverallResult,
 * and the nested types are bound only through the elements that hold them.
 */
namespace Brarovo.Front.Api.CcvPaymentPlugin.CcvWorker.Xsd
{
    using System;
    using System.Collections.Generic;
    using System.Xml.Serialization;

    [XmlType(AnonymousType = true, Namespace = OpiNamespace.Value)]
    [XmlRoot(Namespace = OpiNamespace.Value, IsNullable = false)]
    public class CardServiceResponse
    {
        /// <summary>
        /// Each Tender element is read straight into this list, with no wrapping element.
        /// </summary>
        [XmlElement("Tender")]
        public List<CardServiceResponseTender> Tender { get; set; }

        /// <summary>
        /// Sent with the answer to RepeatLastMessage: the header of the terminal's previous exchange.
        /// </summary>
        [XmlElement("OriginalHeader")]
        public List<CardServiceResponseOriginalHeader> OriginalHeader { get; set; }

        [XmlAttribute]
        public EnumRequestType RequestType { get; set; }

        [XmlAttribute]
        public string RequestID { get; set; }

        /// <summary>
        /// Read by member name. A missing attribute leaves the default, Success, which is the first
        /// member, and a name outside EnumOverallResult makes the read fail.
        /// </summary>
        [XmlAttribute]
        public EnumOverallResult OverallResult { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = OpiNamespace.Value)]
    public class CardServiceResponseTender
    {
        public CardServiceResponseTenderTotalAmount TotalAmount { get; set; }

        public CardServiceResponseTenderAuthorisation Authorisation { get; set; }

        /// <summary>
        /// Starts empty, so a tender with no Text elements still has an empty list. Each Text
        /// element adds one string, in document order.
        /// </summary>
        [XmlElement("Text")]
        public List<string> Text { get; set; } = new List<string>();

        [XmlAttribute]
        public string LanguageCode { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = OpiNamespace.Value)]
    public class CardServiceResponseTenderTotalAmount
    {
        [XmlAttribute]
        public string Currency { get; set; }

        /// <summary>
        /// Must be a number: unlike the nullable amount of the device messages, empty text here
        /// makes the read fail.
        /// </summary>
        [XmlText]
        public decimal Value { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = OpiNamespace.Value)]
    public class CardServiceResponseTenderAuthorisation
    {
        /// <summary>
        /// Kept as raw text, as are the other string attributes below; none of them is parsed here.
        /// </summary>
        [XmlAttribute]
        public string TimeStamp { get; set; }

        [XmlAttribute]
        public string AcquirerBatch { get; set; }

        [XmlAttribute]
        public string AcquirerBatchPending { get; set; }

        [XmlAttribute]
        public string ApprovalCode { get; set; }

        [XmlAttribute]
        public string CardBrandId { get; set; }

        [XmlAttribute]
        public string CardCircuit { get; set; }

        [XmlAttribute]
        public string CardPAN { get; set; }

        [XmlAttribute]
        public string CardToken { get; set; }

        [XmlAttribute]
        public string CountryCode { get; set; }

        [XmlAttribute]
        public string ExpiryDate { get; set; }

        [XmlAttribute]
        public string MaskedCardNumber { get; set; }

        [XmlAttribute]
        public string ReceiptCopies { get; set; }

        [XmlAttribute]
        public string RelatedRequestType { get; set; }

        [XmlAttribute]
        public string Token { get; set; }

        /// <summary>
        /// Read as xs:boolean, so "true", "false", "1" and "0" are accepted. When absent, this
        /// attribute and the next two stay false.
        /// </summary>
        [XmlAttribute]
        public bool RequestSignature { get; set; }

        [XmlAttribute]
        public bool RequestIdentification { get; set; }

        [XmlAttribute]
        public bool RequestMerchantSignature { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = OpiNamespace.Value)]
    public class CardServiceResponseOriginalHeader
    {
        [XmlAttribute]
        public EnumRequestType RequestType { get; set; }

        [XmlAttribute]
        public string RequestID { get; set; }

        [XmlAttribute]
        public EnumOverallResult OverallResult { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = OpiNamespace.Value)]
    [XmlRoot(Namespace = OpiNamespace.Value, IsNullable = false)]
    public class ServiceResponse
    {
        public ServiceResponseReconciliation Reconciliation { get; set; }

        [XmlAttribute]
        public string RequestID { get; set; }

        [XmlAttribute]
        public EnumOverallResult OverallResult { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = OpiNamespace.Value)]
    public class ServiceResponseReconciliation
    {
        public string ShiftNumber { get; set; }

        /// <summary>
        /// Read as xs:dateTime text; a missing element leaves DateTime.MinValue.
        /// </summary>
        public DateTime FirstTransactionDate { get; set; }

        public DateTime LastTransactionDate { get; set; }

        /// <summary>
        /// Each CircuitTotals element is read straight into this list, with no wrapping element.
        /// </summary>
        [XmlElement("CircuitTotals")]
        public List<ServiceResponseReconciliationCircuitTotals> CircuitTotals { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = OpiNamespace.Value)]
    public class ServiceResponseReconciliationCircuitTotals
    {
        public ServiceResponseReconciliationCircuitTotalsTotalAmount TotalAmount { get; set; }

        [XmlAttribute]
        public string CardCircuit { get; set; }

        /// <summary>
        /// Read as xs:int; when absent it stays 0.
        /// </summary>
        [XmlAttribute]
        public int NumberOfPayments { get; set; }
    }

    [XmlType(AnonymousType = true, Namespace = OpiNamespace.Value)]
    public class ServiceResponseReconciliationCircuitTotalsTotalAmount
    {
        /// <summary>
        /// Unlike the other amounts, this one has no Currency attribute, so only the number is
        /// read.
        /// </summary>
        [XmlText]
        public decimal Value { get; set; }
    }
}
