/*
 * Checks the plugin's OPI message handling against hand-written XML. Responses and device requests
 * are parsed with FromXml, and a card request and a device response are written with ToXml.
 * Printer lines become markup through ConvertToXElement and are routed by the printer setting. The
 * length-prefixed framing of ToCcvPacket and RecieveMessage is tested over a real loopback socket.
 * xUnit builds a new instance per test, so each test gets its own InMemoryFront, but
 * Settings.Default is process-wide, so the printer test restores it in a finally block.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using Brarovo.Front.Api.CcvPaymentPlugin.CcvWorker;
using Brarovo.Front.Api.CcvPaymentPlugin.CcvWorker.Xsd;
using Brarovo.Front.Api.CcvPaymentPlugin.Properties;
using Brarovo.Front.Api.InMemory;
using Xunit;

namespace Brarovo.Front.Api.CcvPaymentPlugin.Tests
{
    /// <summary>
    /// The wire shape of ../shared/opi.md read and written by the message classes, the framing, and the receipts made
    /// from device requests.
    /// </summary>
    public class MessageTests
    {
        /// <summary>
        /// Spliced into each root start tag as a default namespace declaration, so the root and all
        /// its unprefixed children fall in the OPI namespace that the message classes expect.
        /// </summary>
        private const string Opi = "xmlns=\"http://www.nrf-arts.org/IXRetail/namespace\"";

        /// <summary>
        /// Installs the in-memory front under a temp folder, so the printer helpers and the print
        /// assertions below have a front to run against.
        /// </summary>
        private readonly InMemoryFront front = InMemoryFront.Install(Path.Combine(Path.GetTempPath(), "ccv-tests"));

        [Fact]
        public void ResponsesParseWithTheirValues()
        {
            // RequestSignature is "true" while the other two flags are "false", so the boolean
            // assertion can only pass if that one attribute is read. The OriginalHeader carries
            // Failure under an overall Success, so the enum assertion reads the header and not the
            // root.
            var card = ("<CardServiceResponse " + Opi + " RequestType=\"CardPayment\" WorkstationID=\"POS1\" RequestID=\"6553f100\" OverallResult=\"Success\">"
                + "<Tender LanguageCode=\"en\"><TotalAmount Currency=\"EUR\">12.50</TotalAmount>"
                + "<Authorisation ApprovalCode=\"123456\" CardCircuit=\"MAESTRO\" MaskedCardNumber=\"6731********1234\" TimeStamp=\"2024-01-02T10:00:05\" RequestSignature=\"true\" RequestIdentification=\"false\" RequestMerchantSignature=\"false\" />"
                + "<Text>line one</Text><Text>line two</Text></Tender>"
                + "<OriginalHeader RequestType=\"CardPayment\" RequestID=\"6553f0ff\" OverallResult=\"Failure\" /></CardServiceResponse>").FromXml<CardServiceResponse>();
            var service = ("<ServiceResponse " + Opi + " RequestType=\"Reconciliation\" WorkstationID=\"POS1\" RequestID=\"6553f200\" OverallResult=\"Success\"><Reconciliation>"
                + "<ShiftNumber>3</ShiftNumber><FirstTransactionDate>2024-01-02T09:00:00</FirstTransactionDate><LastTransactionDate>2024-01-02T18:00:00</LastTransactionDate>"
                + "<CircuitTotals CardCircuit=\"MAESTRO\" NumberOfPayments=\"2\"><TotalAmount>25.00</TotalAmount></CircuitTotals></Reconciliation></ServiceResponse>").FromXml<ServiceResponse>();

            Assert.Equal("6553f100", card.RequestID);
            Assert.Equal(12.50m, card.Tender[0].TotalAmount.Value);
            Assert.Equal("EUR", card.Tender[0].TotalAmount.Currency);
            Assert.Equal("123456", card.Tender[0].Authorisation.ApprovalCode);
            Assert.True(card.Tender[0].Authorisation.RequestSignature);
            Assert.Equal(new[] { "line one", "line two" }, card.Tender[0].Text);
            Assert.Equal(EnumOverallResult.Failure, card.OriginalHeader[0].OverallResult);
            Assert.Equal("6553f200", service.RequestID);
            // LastTransactionDate is 18:00 and FirstTransactionDate is 09:00, so Hour 18 shows the
            // right element was parsed as a date.
            Assert.Equal(18, service.Reconciliation.LastTransactionDate.Hour);
            Assert.Equal(25.00m, service.Reconciliation.CircuitTotals.Single().TotalAmount.Value);
            Assert.Equal(2, service.Reconciliation.CircuitTotals.Single().NumberOfPayments);
        }

        [Fact]
        public void EJournalParsesWithItsAmountOrWithout()
        {
            var request = ("<DeviceRequest " + Opi + " RequestType=\"Output\" WorkstationID=\"POS1\" RequestID=\"6553f100\"><Output OutDeviceTarget=\"E-Journal\"><E-Journal>"
                + "<CardInfo CardNumber=\"6731********1234\" CardLabelName=\"MAESTRO\" />"
                + "<TransactionInfo AuthorisationCode=\"123456\" DateAndTime=\"2024-01-02T10:00:05\"><TotalAmount Currency=\"EUR\">12.50</TotalAmount></TransactionInfo>"
                + "</E-Journal></Output></DeviceRequest>").FromXml<DeviceRequest>();
            // A TransactionInfo with no TotalAmount element must still parse; the ?. lets the
            // assertion pass whether the property comes back null or holds a null Value.
            var withoutAmount = ("<DeviceRequest " + Opi + "><Output OutDeviceTarget=\"E-Journal\"><E-Journal><TransactionInfo AuthorisationCode=\"1\" /></E-Journal></Output></DeviceRequest>").FromXml<DeviceRequest>();

            Assert.Equal(EnumOutDeviceTargetResponse.EJournal, request.Output.OutDeviceTarget);
            Assert.Equal("MAESTRO", request.Output.EJournal.CardInfo.CardLabelName);
            Assert.Equal("123456", request.Output.EJournal.TransactionInfo.AuthorisationCode);
            Assert.Equal(12.50m, request.Output.EJournal.TransactionInfo.TotalAmount.Value);
            Assert.Null(withoutAmount.Output.EJournal.TransactionInfo.TotalAmount?.Value);
        }

        [Fact]
        public void RequestIsWrittenInTheWireShape()
        {
            // The assertions below fix the defaults the request carries: workstation POS1,
            // language en, E-Journal status Available, and currency EUR.
            var request = TerminalLinkTests.CardRequest(EnumRequestType.CardPayment, "6553f100", 12.50m);
            request.POSdata.ApprovalCode = "123456";
            XNamespace ns = "http://www.nrf-arts.org/IXRetail/namespace";

            var xml = XElement.Parse(request.ToXml());

            Assert.Equal(ns + "CardServiceRequest", xml.Name);
            Assert.Equal("CardPayment", (string)xml.Attribute("RequestType"));
            Assert.Equal("POS1", (string)xml.Attribute("WorkstationID"));
            Assert.Equal("6553f100", (string)xml.Attribute("RequestID"));
            Assert.Equal("en", (string)xml.Element(ns + "POSdata").Attribute("LanguageCode"));
            Assert.Equal("Available", (string)xml.Element(ns + "POSdata").Element(ns + "E-JournalStatus"));
            Assert.Equal("123456", (string)xml.Element(ns + "POSdata").Element(ns + "ApprovalCode"));
            Assert.Equal("EUR", (string)xml.Element(ns + "TotalAmount").Attribute("Currency"));
            // 12.50m must be written as "12.50", with both decimals kept and a dot for the
            // separator.
            Assert.Equal("12.50", xml.Element(ns + "TotalAmount").Value);
            // The enum member EJournal has to be written with its wire spelling "E-Journal", the
            // same text that the terminal compares when it checks a device response.
            var answer = XElement.Parse(new DeviceResponse { Output = new DeviceResponseOutput { OutDeviceTarget = EnumOutDeviceTargetResponse.EJournal } }.ToXml());
            Assert.Equal("E-Journal", (string)answer.Element(ns + "Output").Attribute("OutDeviceTarget"));
        }

        [Fact]
        public void DeviceLinesBecomeMarkupOnTheChosenPrinter()
        {
            var lines = ("<DeviceRequest " + Opi + " RequestType=\"Output\" WorkstationID=\"POS1\" RequestID=\"6553f100\"><Output OutDeviceTarget=\"Printer\">"
                + "<TextLine Height=\"Double\" Width=\"Double\">CCV</TextLine><TextLine Width=\"Double\">Wide</TextLine><TextLine>Amount EUR 12.50</TextLine><TextLine />"
                + "</Output></DeviceRequest>").FromXml<DeviceRequest>().Output.TextLine;

            var markup = lines.ConvertToXElement();

            // The traced mapping works as follows. Double height and width gives f1, double width
            // alone also gives f1, and a plain line gives f0. An empty TextLine gives an f0 whose
            // single child is np.
            Assert.Equal(new[] { "f1", "f1", "f0", "f0" }, markup.Elements().Select(e => e.Name.LocalName));
            Assert.Equal("Amount EUR 12.50", markup.Elements().ElementAt(2).Value);
            Assert.Equal("np", markup.Elements().Last().Elements().Single().Name.LocalName);
            // An empty line list yields null rather than an empty document.
            Assert.Null(new List<DeviceRequestOutputTextLine>().ConvertToXElement());

            try
            {
                // Setting 0 routes to the receipt printer, 1 to the bill printer and 2 to the
                // report printer. Assert.Same and Single require that each chosen printer holds
                // exactly that one markup object, not a copy.
                foreach (var (setting, printer) in new[] { (0, front.ReceiptPrinter), (1, front.BillPrinter), (2, front.ReportPrinter) })
                {
                    Settings.Default["PrinterIiko"] = setting;
                    PrinterHelpers.PrintData(markup);
                    Assert.Same(markup, printer.Documents.Single().Markup);
                }
            }
            finally
            {
                // The value stays in Settings.Default after this test, so it is put back to 0, the
                // receipt printer, even when an assertion fails.
                Settings.Default["PrinterIiko"] = 0;
            }
        }

        [Fact]
        public void FrameIsReadWholeAndAlone()
        {
            // Port 0 lets the system pick a free port, which is then read back from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                using (var sender = new TcpClient())
                {
                    sender.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                    using (var receiver = listener.AcceptTcpClient())
                    {
                        // Both frames go out in one Write, so the receiver can only split them by
                        // the length prefix. The euro sign takes three bytes in UTF-8, so a length
                        // counted in characters would cut the second frame short.
                        var bytes = "<CardServiceResponse RequestID=\"1\"/>".ToCcvPacket().Concat("Bedrag € 12,50".ToCcvPacket()).ToArray();
                        sender.GetStream().Write(bytes, 0, bytes.Length);

                        // Each RecieveMessage call must return exactly one payload, leaving the
                        // second frame unread for the next call.
                        Assert.Equal("<CardServiceResponse RequestID=\"1\"/>", receiver.GetStream().RecieveMessage());
                        Assert.Equal("Bedrag € 12,50", receiver.GetStream().RecieveMessage());
                    }
                }
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
