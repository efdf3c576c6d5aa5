// Stand-in for the Brarovo front's API (the host program that loads the plugin): the entry
// points and services that the plugin calls, with only the members it uses.
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api
{
    /// <summary>The front's services, set by the front before it creates a plugin.</summary>
    public static class PluginContext
    {
        public static ILog Log { get; set; }

        public static IOperationService Operations { get; set; }

        public static INotificationService Notifications { get; set; }

        public static IPluginIntegrationService Integration { get; set; }
    }

    public interface IFrontPlugin : IDisposable
    {
    }

    public interface ILog
    {
        void Info(string message);

        void InfoFormat(string format, params object[] args);

        void Warn(string message);

        void Error(string message);

        void Error(string message, Exception exception);

        void ErrorFormat(string format, params object[] args);
    }

    public interface INotificationService
    {
        IObservable<(IReceiptPrinter Printer, IViewManager ViewManager)> CafeSessionOpening { get; }

        IObservable<(IReceiptPrinter Printer, IViewManager ViewManager)> CafeSessionClosing { get; }
    }

    public interface IPluginIntegrationService
    {
        string GetDataStorageDirectoryPath();
    }

    public interface IPaymentDataContext
    {
        string GetCustomData();

        void SetCustomData(string data);

        T GetRollbackData<T>() where T : class;

        void SetRollbackData<T>(T data) where T : class;

        void SetInfoForReports(string cardNumber, string cardType);
    }

    public interface IOperationService
    {
        IReadOnlyList<IPaymentType> GetPaymentTypes();

        string GetPaymentSystemKey(IPaymentType paymentType);

        IOrder GetOrderById(Guid orderId);

        IOrder TryGetOrderById(Guid orderId);

        IUser GetCurrentUser();

        bool CheckPermission(IUser user, string permissionCode, IPointOfSale pointOfSale);

        IPrinterRef TryGetReceiptChequePrinter(bool forPayment);

        IPrinterRef TryGetBillPrinter(IOrder order, bool forPrecheque);

        IPrinterRef GetReportPrinter();

        bool Print(IPrinterRef printer, Document document, bool throwOnError);

        IRestaurant GetHostRestaurant();

        ICredentials AuthenticateByPin(string pin);

        void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials);

        void ChangePaymentItemSum(decimal sum, decimal? tipsSum, decimal? extraSum, IPaymentItem paymentItem, IOrder order, ICredentials credentials);

        IReadOnlyList<IDonationType> GetDonationTypesCompatibleWith(IOrder order);

        void AddDonation(ICredentials credentials, IOrder order, IDonationType donationType, IPaymentType paymentType, IPaymentItemAdditionalData additionalData, bool isProcessed, decimal sum);

        IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor, bool isSilent);

        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager ViewManager, IReceiptPrinter Printer)> callback);

        IDisposable AddButtonToPaymentScreen(string caption, bool isChecked, bool showCaption, Action<(IOrder Order, IOperationService OperationService, IViewManager ViewManager, (Guid, string, bool, string) ArchivedSaleAttr)> callback);

        void AddWarningMessage(string message, string source);

        void AddErrorMessage(string message, string source);
    }

    public interface IPaymentProcessor
    {
        string PaymentSystemKey { get; }

        string PaymentSystemName { get; }

        bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context);

        void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);

        void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);

        void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);

        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);

        void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);

        bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);

        void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);

        void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);

        void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);

        void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager);
    }
}
