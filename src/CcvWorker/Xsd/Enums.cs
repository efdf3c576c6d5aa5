namespace Brarovo.Front.Api.CcvPaymentPlugin.CcvWorker.Xsd
{
    using System.Xml.Serialization;

    /// <summary>
    /// The OPI namespace that every message to and from the terminal is in.
    /// </summary>
    public static class OpiNamespace
    {
        public const string Value = "http://www.nrf-arts.org/IXRetail/namespace";
    }

    /// <summary>
    /// Stored as int in the local database, so the order of the values must not change.
    /// </summary>
    [XmlType(Namespace = OpiNamespace.Value)]
    public enum EnumRequestType
    {
        CardPayment,
        PaymentRefund,
        PaymentReversal,
        TicketReprint,
        AbortRequest,
        RepeatLastMessage,
        Reconciliation,
    }

    [XmlType(Namespace = OpiNamespace.Value)]
    public enum EnumOverallResult
    {
        Success,
        Failure,
        DeviceUnavailable,
        Management,
        Aborted,
        TimedOut,
        MissingMandatoryData,
        PrintLastTicket,
        FormatError,
        ValidationError,
    }

    [XmlType(Namespace = OpiNamespace.Value)]
    public enum EnumPrinterStatus
    {
        Available,
    }

    [XmlType(Namespace = OpiNamespace.Value)]
    public enum EnumOutDeviceTargetResponse
    {
        CashierDisplay,
        Printer,
        JournalPrinter,
        [XmlEnum("E-Journal")]
        EJournal,
    }

    [XmlType(Namespace = OpiNamespace.Value)]
    public enum EnumFontSize
    {
        Double,
    }
}
