/*
 * Runs the plugin's terminal link end to end. Each test starts a Terminal, sends requests through
 * Channel0Client.RunTcpClient, and checks the typed response along with what arrives on
 * NotificationHelper's printer, journal-printer and e-journal streams. xUnit builds a fresh
 * instance per test, so the constructor and Dispose bracket every test. Within one test the
 * terminal keeps state (payments, last message), so the order of sends matters. Parallel runs are
 * switched off because the tests share InMemoryFront's install folder and static notification
 * streams.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Brarovo.Front.Api.CcvPaymentPlugin.CcvTerminal;
using Brarovo.Front.Api.CcvPaymentPlugin.CcvWorker;
using Brarovo.Front.Api.CcvPaymentPlugin.CcvWorker.Xsd;
using Brarovo.Front.Api.CcvPaymentPlugin.Helpers;
using Brarovo.Front.Api.InMemory;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brarovo.Front.Api.CcvPaymentPlugin.Tests
{
    /// <summary>
    /// The plugin's terminal link (Channel0Client, Channel1Server, the framing) against the terminal stand-in.
    /// </summary>
    public class TerminalLinkTests : IDisposable
    {
        private readonly Terminal terminal = new Terminal();

        public TerminalLinkTests()
        {
            // Runs for every test with the same temp folder, before the terminal is started.
            InMemoryFront.Install(Path.Combine(Path.GetTempPath(), "ccv-tests"));
            terminal.Start();
        }

        /// <summary>
        /// Stops the terminal after each test, so the next test starts with a new Terminal holding
        /// no earlier payments.
        /// </summary>
        public void Dispose() => terminal.Dispose();

        /// <summary>
        /// Fixes workstation "POS1", shift "3" and EUR. The amount defaults to 0 for request types
        /// that carry none, such as RepeatLastMessage.
        /// </summary>
        internal static CardServiceRequest CardRequest(EnumRequestType type, string requestId, decimal amount = 0m) => new CardServiceRequest
        {
            WorkstationID = "POS1",
            RequestID = requestId,
            RequestType = type,
            POSdata = new CardServiceRequestPOSdata { LanguageCode = "en", POSTimeStamp = "2024-01-02T10:00:00.1234567+01:00", ShiftNumber = "3" },
            TotalAmount = new CardServiceRequestTotalAmount { Currency = "EUR", Value = amount }
        };

        /// <summary>
        /// Yields null when no terminal answers, as the last test checks.
        /// </summary>
        private static CardServiceResponse Send(CardServiceRequest request) =>
            Channel0Client.RunTcpClient<CardServiceRequest, CardServiceResponse>(request);

        [Fact]
        public void CardPaymentComesBackWithItsReceiptsAndEJournal()
        {
            var printed = new List<List<DeviceRequestOutputTextLine>>();
            var journal = new List<List<DeviceRequestOutputTextLine>>();
            DeviceRequestOutputEJournal eJournal = null;
            CardServiceResponse response;
            // The using blocks end before the asserts, so only notifications raised during the one
            // Send are collected. Single() then checks that exactly one receipt and one journal
            // printout arrived.
            using (NotificationHelper.PrinterChanged.Subscribe(printed.Add))
            using (NotificationHelper.JournalPrinterChanged.Subscribe(journal.Add))
            using (NotificationHelper.EJournalChanged.Subscribe(e => eJournal = e))
            {
                response = Send(CardRequest(EnumRequestType.CardPayment, "pay1", 12.50m));
            }

            Assert.Equal("pay1", response.RequestID);
            Assert.Equal(EnumOverallResult.Success, response.OverallResult);
            Assert.Equal(12.50m, response.Tender[0].TotalAmount.Value);
            var approvalCode = response.Tender[0].Authorisation.ApprovalCode;
            Assert.False(string.IsNullOrEmpty(approvalCode));
            Assert.Contains(printed.Single(), line => line.Value == "Amount EUR 12.50");
            // Checks that the first receipt line still carries its height value after the trip
            // through the link.
            Assert.True(printed.Single()[0].HeightSpecified);
            Assert.Contains(journal.Single(), line => line.Value == "Amount EUR 12.50");
            // The approval code from the response must match the e-journal's, which ties the two
            // outputs to the same payment.
            Assert.Equal(approvalCode, eJournal.TransactionInfo.AuthorisationCode);
            Assert.Equal(12.50m, eJournal.TransactionInfo.TotalAmount.Value);
        }

        [Fact]
        public void ReconciliationCountsThePaymentsOfThePeriod()
        {
            // Both payments land in the same period: 12.50 + 7.25 = 19.75 with a count of 2, as
            // asserted below.
            Send(CardRequest(EnumRequestType.CardPayment, "pay1", 12.50m));
            Send(CardRequest(EnumRequestType.CardPayment, "pay2", 7.25m));
            var request = new ServiceRequest
            {
                WorkstationID = "POS1",
                RequestID = "rec1",
                RequestType = EnumRequestType.Reconciliation,
                POSdata = new ServiceRequestPOSdata { LanguageCode = "en", ShiftNumber = "3", DateOfShift = "2024-01-02T10:00:00" }
            };

            var response = Channel0Client.RunTcpClient<ServiceRequest, ServiceResponse>(request);

            Assert.Equal(EnumOverallResult.Success, response.OverallResult);
            Assert.Equal("3", response.Reconciliation.ShiftNumber);
            var totals = response.Reconciliation.CircuitTotals.Single();
            Assert.Equal(2, totals.NumberOfPayments);
            Assert.Equal(19.75m, totals.TotalAmount.Value);
        }

        [Fact]
        public void LastMessageNamesThePreviousPayment()
        {
            // Sent before any payment on this fresh terminal, so its original header reports
            // Aborted.
            var before = Send(CardRequest(EnumRequestType.RepeatLastMessage, "last0"));
            Send(CardRequest(EnumRequestType.CardPayment, "pay1", 3m));

            var response = Send(CardRequest(EnumRequestType.RepeatLastMessage, "last1"));

            Assert.Equal(EnumOverallResult.Aborted, before.OriginalHeader[0].OverallResult);
            Assert.Equal("last1", response.RequestID);
            Assert.Equal("pay1", response.OriginalHeader[0].RequestID);
            Assert.Equal(EnumOverallResult.Success, response.OriginalHeader[0].OverallResult);
            Assert.Equal(3m, response.Tender[0].TotalAmount.Value);
        }

        [Fact]
        public void ReversalOfAnUnknownApprovalCodeFails()
        {
            var request = CardRequest(EnumRequestType.PaymentReversal, "rev1", 3m);
            // No payment in this test returned this code, so the reversal has nothing to match.
            request.POSdata.ApprovalCode = "000000";

            Assert.Equal(EnumOverallResult.Failure, Send(request).OverallResult);
        }

        [Fact]
        public void NoTerminalGivesNullAndALateOneIsRetried()
        {
            // The terminal is stopped before sending, so the next Send finds no connection and
            // returns null.
            terminal.Dispose();

            Assert.Null(Send(CardRequest(EnumRequestType.CardPayment, "pay1", 1m)));

            // Not awaited: the terminal comes back about 500 ms later while the next Send is
            // already running, so that Send only succeeds if the client keeps retrying until the
            // terminal is up.
            Task.Delay(500).ContinueWith(_ => terminal.Start());
            Assert.Equal("pay2", Send(CardRequest(EnumRequestType.CardPayment, "pay2", 1m))?.RequestID);
        }
    }
}
