// Stand-in for the CCV card terminal (the device): it answers the plugin's OPI requests on
// loopback, as ../shared/opi.md shapes them, and keeps its transactions in memory only.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace Brarovo.Front.Api.CcvPaymentPlugin.CcvTerminal
{
    public sealed class Terminal : IDisposable
    {
        private static readonly XNamespace Opi = "http://www.nrf-arts.org/IXRetail/namespace";

        private readonly string cardCircuit;
        private readonly string maskedCardNumber;
        private readonly int channel0Port;
        private readonly int channel1Port;
        private readonly List<Transaction> transactions = new List<Transaction>();
        private TcpListener listener;
        private Thread thread;
        private int nextApprovalCode = new Random().Next(100000, 900000);
        private int periodStart;
        private XElement lastResponse;

        /// <param name="cardCircuit">The circuit of the card presented at every transaction.</param>
        /// <param name="maskedCardNumber">Its number as the terminal shows it.</param>
        public Terminal(string cardCircuit = "MAESTRO", string maskedCardNumber = "6731********1234", int channel0Port = 4100, int channel1Port = 4102)
        {
            this.cardCircuit = cardCircuit;
            this.maskedCardNumber = maskedCardNumber;
            this.channel0Port = channel0Port;
            this.channel1Port = channel1Port;
        }

        public void Start()
        {
            listener = new TcpListener(IPAddress.Loopback, channel0Port);
            listener.Start();
            thread = new Thread(Serve) { IsBackground = true };
            thread.Start();
        }

        public void Dispose()
        {
            listener?.Stop();
            thread?.Join(5000);
        }

        private void Serve()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }

                using (client)
                {
                    try
                    {
                        var stream = client.GetStream();
                        var request = XElement.Parse(ReadFrame(stream));
                        WriteFrame(stream, Answer(request).ToString(SaveOptions.DisableFormatting));
                    }
                    catch (Exception e) when (e is IOException || e is SocketException || e is System.Xml.XmlException)
                    {
                        Console.WriteLine("CcvTerminal: " + e.Message);
                    }
                }
            }
        }

        private XElement Answer(XElement request)
        {
            var type = (string)request.Attribute("RequestType");
            // Every response starts as Success, so payments, refunds and reprints are always
            // approved here. Only a reversal whose approval code matches no stored transaction, or
            // a reprint before any transaction, turns into Failure. A real terminal's result
            // depends on the card and the cardholder, who may be declined or cancel.
            var response = new XElement(Opi + (request.Name.LocalName == "ServiceRequest" ? "ServiceResponse" : "CardServiceResponse"),
                new XAttribute("RequestType", type),
                new XAttribute("WorkstationID", (string)request.Attribute("WorkstationID") ?? string.Empty),
                new XAttribute("RequestID", (string)request.Attribute("RequestID") ?? string.Empty),
                new XAttribute("OverallResult", "Success"));
            var posData = request.Element(Opi + "POSdata");
            var language = (string)posData?.Attribute("LanguageCode") ?? "en";

            switch (type)
            {
                case "CardPayment":
                case "PaymentRefund":
                case "PaymentReversal":
                    var approvalCode = (string)posData?.Element(Opi + "ApprovalCode");
                    if (type == "PaymentReversal" && transactions.All(t => t.ApprovalCode != approvalCode))
                    {
                        response.SetAttributeValue("OverallResult", "Failure");
                        break;
                    }

                    var amount = request.Element(Opi + "TotalAmount");
                    // The transaction is built from the request's amount alone. No card is read:
                    // the card data in every answer is the constructor's fixed circuit and number.
                    var transaction = new Transaction
                    {
                        Type = type,
                        Amount = decimal.Parse(amount.Value, NumberStyles.Number, CultureInfo.InvariantCulture),
                        Currency = (string)amount.Attribute("Currency"),
                        ApprovalCode = (nextApprovalCode++).ToString(CultureInfo.InvariantCulture),
                        Time = DateTime.Now
                    };
                    transactions.Add(transaction);
                    SendDeviceRequests(request, transaction);
                    response.Add(Tender(transaction, language));
                    break;
                case "TicketReprint":
                    var last = transactions.LastOrDefault();
                    if (last == null)
                    {
                        response.SetAttributeValue("OverallResult", "Failure");
                        break;
                    }

                    SendDeviceRequests(request, last);
                    response.Add(Tender(last, language));
                    break;
                case "RepeatLastMessage":
                    response.Add(lastResponse?.Elements(Opi + "Tender"));
                    response.Add(new XElement(Opi + "OriginalHeader",
                        new XAttribute("RequestType", (string)lastResponse?.Attribute("RequestType") ?? "RepeatLastMessage"),
                        new XAttribute("RequestID", (string)lastResponse?.Attribute("RequestID") ?? string.Empty),
                        new XAttribute("OverallResult", (string)lastResponse?.Attribute("OverallResult") ?? "Aborted")));
                    return response;
                case "Reconciliation":
                    response.Add(Reconciliation((string)posData?.Element(Opi + "ShiftNumber")));
                    break;
            }

            lastResponse = response;
            return response;
        }

        private XElement Tender(Transaction transaction, string language) =>
            new XElement(Opi + "Tender",
                new XAttribute("LanguageCode", language),
                new XElement(Opi + "TotalAmount", new XAttribute("Currency", transaction.Currency), Format(transaction.Amount)),
                new XElement(Opi + "Authorisation",
                    new XAttribute("ApprovalCode", transaction.ApprovalCode),
                    new XAttribute("CardCircuit", cardCircuit),
                    new XAttribute("MaskedCardNumber", maskedCardNumber),
                    new XAttribute("TimeStamp", Format(transaction.Time)),
                    new XAttribute("RequestSignature", "false"),
                    new XAttribute("RequestIdentification", "false"),
                    new XAttribute("RequestMerchantSignature", "false")));

        /// <summary>
        /// Totals per circuit of the transactions since the last reconciliation; refunds and
        /// reversals take their amount off. A new period starts after it.
        /// </summary>
        private XElement Reconciliation(string shiftNumber)
        {
            var period = transactions.Skip(periodStart).ToList();
            periodStart = transactions.Count;
            var now = DateTime.Now;
            return new XElement(Opi + "Reconciliation",
                new XElement(Opi + "ShiftNumber", shiftNumber),
                new XElement(Opi + "FirstTransactionDate", Format(period.Select(t => t.Time).DefaultIfEmpty(now).Min())),
                new XElement(Opi + "LastTransactionDate", Format(period.Select(t => t.Time).DefaultIfEmpty(now).Max())),
                period.GroupBy(t => cardCircuit).Select(g => new XElement(Opi + "CircuitTotals",
                    new XAttribute("CardCircuit", g.Key),
                    new XAttribute("NumberOfPayments", g.Count(t => t.Type == "CardPayment")),
                    new XElement(Opi + "TotalAmount", Format(g.Sum(t => t.Type == "CardPayment" ? t.Amount : -t.Amount))))));
        }

        /// <summary>
        /// One channel-1 connection for each device request: cashier display, customer receipt,
        /// merchant copy and e-journal. Each waits for the plugin's DeviceResponse.
        /// </summary>
        private void SendDeviceRequests(XElement request, Transaction transaction)
        {
            var receipt = new[]
            {
                transaction.Type,
                "Amount " + transaction.Currency + " " + Format(transaction.Amount),
                "Approval code " + transaction.ApprovalCode,
                "Card " + cardCircuit + " " + maskedCardNumber,
                transaction.Time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                null
            };

            SendDeviceRequest(request, Output("CashierDisplay", new[] { transaction.Type + " " + Format(transaction.Amount) + " approved" }));
            SendDeviceRequest(request, Output("Printer", receipt.Concat(new[] { "Customer copy" })));
            SendDeviceRequest(request, Output("JournalPrinter", receipt.Concat(new[] { "Merchant copy" })));
            SendDeviceRequest(request, new XElement(Opi + "Output", new XAttribute("OutDeviceTarget", "E-Journal"),
                new XElement(Opi + "E-Journal",
                    new XElement(Opi + "CardInfo", new XAttribute("CardNumber", maskedCardNumber), new XAttribute("CardLabelName", cardCircuit)),
                    new XElement(Opi + "TransactionInfo",
                        new XAttribute("AuthorisationCode", transaction.ApprovalCode),
                        new XAttribute("DateAndTime", Format(transaction.Time)),
                        new XElement(Opi + "TotalAmount", new XAttribute("Currency", transaction.Currency), Format(transaction.Amount))))));
        }

        /// <summary>The first line in double height and width; a null line is a blank one.</summary>
        private static XElement Output(string target, IEnumerable<string> lines) =>
            new XElement(Opi + "Output", new XAttribute("OutDeviceTarget", target),
                lines.Select((line, i) => new XElement(Opi + "TextLine",
                    i == 0 ? new[] { new XAttribute("Height", "Double"), new XAttribute("Width", "Double") } : null,
                    line)));

        private void SendDeviceRequest(XElement request, XElement output)
        {
            var deviceRequest = new XElement(Opi + "DeviceRequest",
                new XAttribute("RequestType", "Output"),
                request.Attribute("WorkstationID"),
                request.Attribute("RequestID"),
                output);
            using (var client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, channel1Port);
                var stream = client.GetStream();
                WriteFrame(stream, deviceRequest.ToString(SaveOptions.DisableFormatting));
                var answer = XElement.Parse(ReadFrame(stream));
                if ((string)answer.Element(Opi + "Output")?.Attribute("OutDeviceTarget") != (string)output.Attribute("OutDeviceTarget"))
                    throw new IOException("The device response does not answer the " + output.Attribute("OutDeviceTarget") + " request.");
            }
        }

        private static string Format(decimal amount) => amount.ToString("0.00", CultureInfo.InvariantCulture);

        private static string Format(DateTime time) => time.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);

        /// <summary>A frame is the 4-byte big-endian length of the UTF-8 payload, then the payload.</summary>
        private static string ReadFrame(Stream stream)
        {
            var header = ReadExactly(stream, 4);
            var length = (header[0] << 24) | (header[1] << 16) | (header[2] << 8) | header[3];
            return Encoding.UTF8.GetString(ReadExactly(stream, length));
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (var read = 0; read < count;)
            {
                var n = stream.Read(buffer, read, count - read);
                if (n == 0)
                    throw new IOException("The connection closed inside a frame.");
                read += n;
            }

            return buffer;
        }

        private static void WriteFrame(Stream stream, string payload)
        {
            var body = Encoding.UTF8.GetBytes(payload);
            var frame = new byte[4 + body.Length];
            frame[0] = (byte)(body.Length >> 24);
            frame[1] = (byte)(body.Length >> 16);
            frame[2] = (byte)(body.Length >> 8);
            frame[3] = (byte)body.Length;
            body.CopyTo(frame, 4);
            stream.Write(frame, 0, frame.Length);
            stream.Flush();
        }

        private sealed class Transaction
        {
            public string Type;
            public decimal Amount;
            public string Currency;
            public string ApprovalCode;
            public DateTime Time;
        }
    }
}
