/*
 * Drives CcvPaymentProcessor through the in-memory front, without any WPF type. Each test gets a
 * fresh order of 45 holding one payment item of 45, registered in the front. The JSON in the
 * context's CustomData selects the behavior under test: SilentPay, a tip split, or the card
 * reported. ThrowsInCvvPaymentClass is checked both ways: with false as its third argument it
 * returns the message, and without that argument it prints the slips and throws.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Brarovo.Front.Api.CcvPaymentPlugin.CcvWorker.Xsd;
using Brarovo.Front.Api.CcvPaymentPlugin.Resources;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.InMemory;
using Xunit;

namespace Brarovo.Front.Api.CcvPaymentPlugin.Tests
{
    /// <summary>
    /// The payment processor's calls that name no WPF type, with the in-memory front.
    /// </summary>
    public class PaymentProcessorTests
    {
        private readonly InMemoryFront front = InMemoryFront.Install(Path.Combine(Path.GetTempPath(), "ccv-tests"));
        private readonly CcvPaymentProcessor processor = new CcvPaymentProcessor();
        private readonly PaymentDataContext context = new PaymentDataContext();
        private readonly Order order = new Order { Number = 7, ResultSum = 45m };
        private readonly PaymentItem item = new PaymentItem { Sum = 45m };

        public PaymentProcessorTests()
        {
            order.Payments.Add(item);
            front.Orders[order.Id] = order;
            // Registers a user under the PLUGIN_PIN_CODE key before each test runs.
            front.UsersByPin["PLUGIN_PIN_CODE"] = new User("Plugin");
        }

        /// <summary>
        /// Passes the same front as the operation service and as the source of the user, the
        /// printer and the view manager.
        /// </summary>
        private void Added() => processor.OnPaymentAdded(order, item, front.CurrentUser, front, front.ReceiptPrinter, front.ViewManager, context);

        [Fact]
        public void CanPaySilentlyOnlyWithSilentPayData()
        {
            // SilentPay true is enough for true here; null data gives false for the same amount
            // and order.
            context.CustomData = "{\"SilentPay\":true}";
            Assert.True(processor.CanPaySilently(1m, order.Id, Guid.Empty, context));

            context.CustomData = null;
            Assert.False(processor.CanPaySilently(1m, order.Id, Guid.Empty, context));
        }

        [Fact]
        public void PaymentAddedWithoutDataIsDeletedAndFails()
        {
            // With empty data the payment is rejected, and the item is both recorded as deleted
            // and removed from the order, leaving it with no payments.
            context.CustomData = string.Empty;

            Assert.Throws<PaymentActionFailedException>(Added);
            Assert.Same(item, front.DeletedPaymentItems.Single());
            Assert.Empty(order.Payments);
        }

        [Fact]
        public void PaymentAddedWithTipPaysTheOrderPartOnly()
        {
            // The order is 45, made up of ToPay 40 plus TipAmount 5. The item's sum drops from 45
            // to 40, so only the order part is paid, and nothing is deleted.
            context.CustomData = "{\"TipAmount\":5.0,\"ToPay\":40.0}";

            Added();

            Assert.Equal(40m, item.Sum);
            Assert.Empty(front.DeletedPaymentItems);
        }

        [Fact]
        public void PaySilentlyReportsTheCardOfTheCustomData()
        {
            context.CustomData = "{\"CardNumber\":\"6731********1234\",\"CardType\":\"MAESTRO\",\"SilentPay\":true}";

            // InfoForReports is expected to become the pair of CardNumber and CardType taken from
            // the custom data.
            processor.PaySilently(5m, order, item, Guid.NewGuid(), null, front.CurrentUser, front.ReceiptPrinter, context);

            Assert.Equal(("6731********1234", "MAESTRO"), context.InfoForReports);
        }

        [Fact]
        public void TerminalResultsBecomeMessages()
        {
            var failed = new CcvPaymentClass { CardServiceResponse = new CardServiceResponse { OverallResult = EnumOverallResult.Failure } };
            var succeeded = new CcvPaymentClass { CardServiceResponse = new CardServiceResponse { OverallResult = EnumOverallResult.Success } };
            var reconciled = new CcvPaymentClass { ServiceResponse = new ServiceResponse { OverallResult = EnumOverallResult.Aborted } };

            // A Failure result formats OperationFailedOnPinpad with the result name, and Success
            // gives an empty string. When there is no CardServiceResponse, the ServiceResponse
            // result is used, as Aborted shows. A class with neither response gives
            // WrongDataFromPinpad.
            Assert.Equal(string.Format(Language.OperationFailedOnPinpad, "Failure"), processor.ThrowsInCvvPaymentClass(null, failed, false));
            Assert.Contains("Failure", processor.ThrowsInCvvPaymentClass(null, failed, false));
            Assert.Equal(string.Empty, processor.ThrowsInCvvPaymentClass(null, succeeded, false));
            foreach (var rejected in new[] { EnumOverallResult.FormatError, EnumOverallResult.ValidationError })
                Assert.Equal(string.Format(Language.OperationFailedOnPinpad, rejected), processor.ThrowsInCvvPaymentClass(null, new CcvPaymentClass { CardServiceResponse = new CardServiceResponse { OverallResult = rejected } }, false));
            Assert.Equal(string.Format(Language.OperationFailedOnPinpad, "Aborted"), processor.ThrowsInCvvPaymentClass(null, reconciled, false));
            Assert.Equal(Language.WrongDataFromPinpad, processor.ThrowsInCvvPaymentClass(null, new CcvPaymentClass(), false));
        }

        [Fact]
        public void FailureWithThrowPrintsTheSlipsFirst()
        {
            var slip = new XElement("doc", new XElement("f0", "Declined"));
            var failed = new CcvPaymentClass
            {
                CardServiceResponse = new CardServiceResponse { OverallResult = EnumOverallResult.Failure },
                Printer1 = slip
            };

            // Without the third argument the same Failure throws. Printer1's slip still reaches
            // the receipt printer as the same object.
            var error = Assert.Throws<PaymentActionFailedException>(() => processor.ThrowsInCvvPaymentClass(null, failed));

            Assert.Contains("Failure", error.Message);
            Assert.Same(slip, front.ReceiptPrinter.Documents.Single().Markup);
        }

        [Fact]
        public void UnsupportedCallsThrow()
        {
            // These three calls are expected to throw NotSupportedException whatever their
            // arguments.
            Assert.Throws<NotSupportedException>(() => processor.EmergencyCancelPaymentSilently(1m, order.Id, Guid.Empty, Guid.Empty, null, front.CurrentUser, front.ReceiptPrinter, context));
            Assert.Throws<NotSupportedException>(() => processor.OnPreliminaryPaymentEditing(order, item, front.CurrentUser, front, front.ReceiptPrinter, front.ViewManager, context));
            Assert.Throws<NotSupportedException>(() => processor.ReturnPaymentWithoutOrder(1m, order.Id, Guid.Empty, null, front.CurrentUser, front.ReceiptPrinter, front.ViewManager));
        }

        [Fact]
        public void PluginsMenuFollowsThePermission()
        {
            // Without the F_CCV permission only 10010 and 10001 are listed. Granting F_CCV adds
            // 10002 to 10004, but passing false keeps the short list even with the permission.
            Assert.Equal(new[] { 10010, 10001 }, PluginMenu.PluginScreenMenu().Select(m => m.Id));
            Assert.Equal("Print the last ticket", PluginMenu.PluginScreenMenu()[1].Name);

            front.CurrentUser.Permissions.Add("F_CCV");

            Assert.Equal(new[] { 10010, 10001, 10002, 10003, 10004 }, PluginMenu.PluginScreenMenu().Select(m => m.Id));
            Assert.Equal(new[] { 10010, 10001 }, PluginMenu.PluginScreenMenu(false).Select(m => m.Id));
        }
    }
}
