// Stand-in for the Brarovo front (the host program): a plain in-memory front that implements the
// API for the plugin, its tests and the example. Its licence check always refuses.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.InMemory
{
    public sealed class InMemoryFront : IOperationService, INotificationService, IPluginIntegrationService
    {
        private readonly string dataDirectory;
        private readonly Subject<(IReceiptPrinter Printer, IViewManager ViewManager)> opening = new Subject<(IReceiptPrinter, IViewManager)>();
        private readonly Subject<(IReceiptPrinter Printer, IViewManager ViewManager)> closing = new Subject<(IReceiptPrinter, IViewManager)>();

        public InMemoryFront(string dataDirectory, TextReader input = null)
        {
            this.dataDirectory = dataDirectory;
            ViewManager = new ConsoleViewManager(input ?? Console.In);
        }

        /// <summary>Creates a front and sets it, with its log, into PluginContext.</summary>
        public static InMemoryFront Install(string dataDirectory, TextReader input = null)
        {
            var front = new InMemoryFront(dataDirectory, input);
            PluginContext.Log = front.Log;
            PluginContext.Operations = front;
            PluginContext.Notifications = front;
            PluginContext.Integration = front;
            return front;
        }

        public InMemoryLog Log { get; } = new InMemoryLog();
        public ConsoleViewManager ViewManager { get; }
        public User CurrentUser { get; } = new User("Cashier");
        public Dictionary<string, User> UsersByPin { get; } = new Dictionary<string, User>();
        public Dictionary<Guid, Order> Orders { get; } = new Dictionary<Guid, Order>();
        public List<PaymentType> PaymentTypes { get; } = new List<PaymentType>();
        public Dictionary<Guid, string> PaymentSystemKeys { get; } = new Dictionary<Guid, string>();
        public List<DonationType> DonationTypes { get; } = new List<DonationType>();
        public int CurrencyDecimals { get; set; } = 2;
        public Printer ReceiptPrinter { get; } = new Printer("receipt");
        public Printer BillPrinter { get; } = new Printer("bill");
        public Printer ReportPrinter { get; } = new Printer("report");
        public List<string> Messages { get; } = new List<string>();
        public List<IPaymentItem> DeletedPaymentItems { get; } = new List<IPaymentItem>();
        public List<(IPaymentItem Item, decimal Sum)> ChangedSums { get; } = new List<(IPaymentItem, decimal)>();
        public List<(IDonationType Type, IPaymentType PaymentType, IPaymentItemAdditionalData Data, decimal Sum)> Donations { get; } = new List<(IDonationType, IPaymentType, IPaymentItemAdditionalData, decimal)>();

        public IObservable<(IReceiptPrinter Printer, IViewManager ViewManager)> CafeSessionOpening => opening;
        public IObservable<(IReceiptPrinter Printer, IViewManager ViewManager)> CafeSessionClosing => closing;

        public void OpenCafeSession() => opening.OnNext((ReceiptPrinter, ViewManager));
        public void CloseCafeSession() => closing.OnNext((ReceiptPrinter, ViewManager));

        public string GetDataStorageDirectoryPath() => dataDirectory;

        public IReadOnlyList<IPaymentType> GetPaymentTypes() => PaymentTypes;

        public string GetPaymentSystemKey(IPaymentType paymentType) =>
            PaymentSystemKeys.TryGetValue(paymentType.Id, out var key) ? key : null;

        public IOrder GetOrderById(Guid orderId) =>
            TryGetOrderById(orderId) ?? throw new ArgumentException("Order " + orderId + " not found.");

        public IOrder TryGetOrderById(Guid orderId) => Orders.TryGetValue(orderId, out var order) ? order : null;

        public IUser GetCurrentUser() => CurrentUser;

        public bool CheckPermission(IUser user, string permissionCode, IPointOfSale pointOfSale) =>
            user is User u && u.Permissions.Contains(permissionCode);

        public IPrinterRef TryGetReceiptChequePrinter(bool forPayment) => ReceiptPrinter;

        public IPrinterRef TryGetBillPrinter(IOrder order, bool forPrecheque) => BillPrinter;

        public IPrinterRef GetReportPrinter() => ReportPrinter;

        public bool Print(IPrinterRef printer, Document document, bool throwOnError)
        {
            ((Printer)printer).Documents.Add(document);
            return true;
        }

        public IRestaurant GetHostRestaurant() =>
            new Restaurant(new NumberFormatInfo { NumberDecimalDigits = CurrencyDecimals });

        public ICredentials AuthenticateByPin(string pin) =>
            UsersByPin.TryGetValue(pin, out var user) ? new Credentials(user) : throw new AuthenticationException("Wrong pin code.");

        public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials)
        {
            ((Order)order).Payments.Remove(paymentItem);
            DeletedPaymentItems.Add(paymentItem);
        }

        public void ChangePaymentItemSum(decimal sum, decimal? tipsSum, decimal? extraSum, IPaymentItem paymentItem, IOrder order, ICredentials credentials)
        {
            ((PaymentItem)paymentItem).Sum = sum;
            ChangedSums.Add((paymentItem, sum));
        }

        public IReadOnlyList<IDonationType> GetDonationTypesCompatibleWith(IOrder order) => DonationTypes;

        public void AddDonation(ICredentials credentials, IOrder order, IDonationType donationType, IPaymentType paymentType, IPaymentItemAdditionalData additionalData, bool isProcessed, decimal sum) =>
            Donations.Add((donationType, paymentType, additionalData, sum));

        /// <summary>The licence check of this front: no module is licensed, whatever it is.</summary>
        public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor, bool isSilent) =>
            throw new LicenseRestrictionException("Payment system '" + paymentProcessor.PaymentSystemKey + "' is not licensed on this front.");

        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager ViewManager, IReceiptPrinter Printer)> callback) =>
            Disposable.Empty;

        public IDisposable AddButtonToPaymentScreen(string caption, bool isChecked, bool showCaption, Action<(IOrder Order, IOperationService OperationService, IViewManager ViewManager, (Guid, string, bool, string) ArchivedSaleAttr)> callback) =>
            Disposable.Empty;

        public void AddWarningMessage(string message, string source) => Messages.Add("Warning (" + source + "): " + message);

        public void AddErrorMessage(string message, string source) => Messages.Add("Error (" + source + "): " + message);
    }

    /// <summary>Writes each line to the console and keeps it.</summary>
    public sealed class InMemoryLog : ILog
    {
        public List<string> Lines { get; } = new List<string>();

        private void Write(string level, string message)
        {
            var line = level + " " + message;
            lock (Lines) Lines.Add(line);
            Console.WriteLine(line);
        }

        public void Info(string message) => Write("INFO", message);
        public void InfoFormat(string format, params object[] args) => Write("INFO", string.Format(format, args));
        public void Warn(string message) => Write("WARN", message);
        public void Error(string message) => Write("ERROR", message);
        public void Error(string message, Exception exception) => Write("ERROR", message + " " + exception);
        public void ErrorFormat(string format, params object[] args) => Write("ERROR", string.Format(format, args));
    }

    /// <summary>Prints each prompt and reads the cashier's answer, one line for each prompt.</summary>
    public sealed class ConsoleViewManager : IViewManager
    {
        private readonly TextReader input;

        public ConsoleViewManager(TextReader input)
        {
            this.input = input;
        }

        private string Ask(string prompt)
        {
            Console.WriteLine(prompt);
            return input.ReadLine()?.Trim();
        }

        public int ShowChooserPopup(string title, IList<string> variants, int selectedIndex = -1)
        {
            var answer = Ask(title + Environment.NewLine + string.Join(Environment.NewLine, variants.Select((v, i) => i + ": " + v)));
            return int.TryParse(answer, out var index) && index >= 0 && index < variants.Count ? index : -1;
        }

        public IInputDialogResult ShowInputDialog(string title, InputDialogTypes type) =>
            int.TryParse(Ask(title), out var number) ? new NumberInputDialogResult(number) : null;

        public DateTime? ShowCalendarPopup(DateTime initialDate, string title, DateTime minDate, DateTime maxDate) =>
            DateTime.TryParse(Ask(title), CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) && date >= minDate && date <= maxDate ? date : (DateTime?)null;

        public void ShowOkPopup(string title, string message) => Console.WriteLine(title + ": " + message);

        public bool ShowYesNoPopup(string title, string message) =>
            string.Equals(Ask(title + ": " + message + " (y/n)"), "y", StringComparison.OrdinalIgnoreCase);

        public void ShowErrorPopup(string message) => Console.WriteLine("Error: " + message);

        public void ChangeProgressBarMessage(string message) => Console.WriteLine(message);
    }

    /// <summary>Keeps the custom data, rollback data and report info of one payment.</summary>
    public sealed class PaymentDataContext : IPaymentDataContext
    {
        public string CustomData { get; set; }
        public object RollbackData { get; set; }
        public (string CardNumber, string CardType) InfoForReports { get; private set; }

        public string GetCustomData() => CustomData;
        public void SetCustomData(string data) => CustomData = data;
        public T GetRollbackData<T>() where T : class => RollbackData as T;
        public void SetRollbackData<T>(T data) where T : class => RollbackData = data;
        public void SetInfoForReports(string cardNumber, string cardType) => InfoForReports = (cardNumber, cardType);
    }

    public sealed class Order : IOrder
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public int Number { get; set; }
        public decimal ResultSum { get; set; }
        public List<IPaymentItem> Payments { get; } = new List<IPaymentItem>();
        IReadOnlyList<IPaymentItem> IOrder.Payments => Payments;
    }

    public sealed class PaymentItem : IPaymentItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public decimal Sum { get; set; }
    }

    public sealed class PaymentType : IPaymentType
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public PaymentTypeKind Kind { get; set; }
    }

    public sealed class DonationType : IDonationType
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public List<IPaymentType> PaymentTypes { get; } = new List<IPaymentType>();
        IReadOnlyList<IPaymentType> IDonationType.PaymentTypes => PaymentTypes;
    }

    public sealed class User : IUser
    {
        public User(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public HashSet<string> Permissions { get; } = new HashSet<string>();
    }

    public sealed class Credentials : ICredentials
    {
        public Credentials(User user)
        {
            User = user;
        }

        public User User { get; }
    }

    public sealed class Printer : IPrinterRef, IReceiptPrinter
    {
        public Printer(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public List<Document> Documents { get; } = new List<Document>();
    }

    internal sealed class Restaurant : IRestaurant, ICurrency
    {
        public Restaurant(NumberFormatInfo formatInfo)
        {
            FormatInfo = formatInfo;
        }

        public ICurrency Currency => this;
        public NumberFormatInfo FormatInfo { get; }
    }
}
