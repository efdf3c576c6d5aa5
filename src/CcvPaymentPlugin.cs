/*
 * Hosts a card payment system inside the front application. The constructor prepares a WPF
 * dispatcher, the local order databases and the current shift, then registers the
 * CcvPaymentProcessor with a plugins-menu button, a payment-screen button and cafe-session open
 * and close handlers, and finally queries the processor's last message. All registrations go into
 * one CompositeDisposable, so Dispose releases them together after stopping any dispatcher the
 * plugin started. Both buttons lead to ShowMenu, where the operator can reprint a stored
 * operation's printer and journal data, run a reconciliation or open a shift. Reconciliation runs
 * through CloseShiftAction, which shows a modal CcvWindow on the UI thread, prints an XML Z report
 * from the returned circuit totals and closes the session; closing a cafe session calls it too.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Xml.Linq;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.CcvPaymentPlugin.CcvWorker;
using Brarovo.Front.Api.CcvPaymentPlugin.CcvWorker.Xsd;
using Brarovo.Front.Api.CcvPaymentPlugin.OrdersStorage;
using Brarovo.Front.Api.CcvPaymentPlugin.Properties;
using Brarovo.Front.Api.CcvPaymentPlugin.Resources;
using Brarovo.Front.Api.CcvPaymentPlugin.WpfWindow;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.UI;
using SQLCompact;

namespace Brarovo.Front.Api.CcvPaymentPlugin
{
    [PluginLicenseModuleId(21046818)]
    public sealed class CcvPaymentPlugin : IFrontPlugin
    {
        /// <summary>
        /// Collects the processor and every registration handle so Dispose can release them in one
        /// call; when a registration throws, the handles added before it stay here and are still
        /// released by Dispose.
        /// </summary>
        private readonly CompositeDisposable subscriptions;
        private CcvPaymentProcessor paymentSystem;
        /// <summary>
        /// Static, so it is shared by every instance; it is set only when InitializeUiDispatcher
        /// started its own Application, and ShutdownUiDispatcher checks it.
        /// </summary>
        private static bool ownsUiDispatcher;

        /// <summary>
        /// Selector that the chooser popups use to show each PluginMenu by its Name.
        /// </summary>
        private readonly Func<PluginMenu, string> menuSelectPluginMenu = item => item.Name;

        public CcvPaymentPlugin()
        {
            // The dispatcher must exist before any CcvWindow is shown through Application.Current,
            // which ShowMenu and CloseShiftAction rely on.
            InitializeUiDispatcher();
            // The SQL engine is initialized and both the current and archive order databases are
            // created before any session call below touches them.
            SQL40.Initialize();
            CcvOrderContext.CreateDB();
            CcvOrderContextArchive.CreateDB();
            try
            {
                // Only probes for an opened shift; if the lookup throws, the operator gets a
                // warning and startup continues.
                PluginHelpers.CcvContext.GetOpenedSession();
            }
            catch
            {
                PluginContext.Operations.AddWarningMessage(Language.CcvPaymentPlugin_CcvPaymentPlugin_ShiftNotOpenWarning, PluginHelpers.FrontName);
            }
            // The processor is added first, so disposing the collection also disposes it.
            subscriptions = new CompositeDisposable();
            paymentSystem = new CcvPaymentProcessor();
            subscriptions.Add(paymentSystem);

            try
            {
                // Any of these calls can throw a license or registration error; the handlers log a
                // warning and return, leaving the plugin constructed but skipping the last-message
                // check.
                subscriptions.Add(PluginContext.Operations.RegisterPaymentSystem(paymentSystem, false));
                subscriptions.Add(PluginContext.Operations.AddButtonToPluginsMenu(CcvPaymentProcessor.PaymentSystemName, AddButtonToPluginsMenu));
                subscriptions.Add(PluginContext.Operations.AddButtonToPaymentScreen(CcvPaymentProcessor.PaymentSystemName, false, true, AddButtonToPaymentScreen));
                subscriptions.Add(PluginContext.Notifications.CafeSessionClosing.Subscribe(CafeSessionCloseSubscribe));
                subscriptions.Add(PluginContext.Notifications.CafeSessionOpening.Subscribe(CafeSessionOpenSubscribe));
            }
            catch (LicenseRestrictionException ex)
            {
                PluginContext.Log.Warn(ex.Message);
                return;
            }
            catch (PaymentSystemRegistrationException ex)
            {
                PluginContext.Log.Warn("Payment system '" + CcvPaymentProcessor.PaymentSystemKey + "': '" + CcvPaymentProcessor.PaymentSystemName + "' wasn't registered. Reason: " + ex.Message);
                return;
            }

            PluginContext.Log.Info("Payment system '" + CcvPaymentProcessor.PaymentSystemKey + "': '" + CcvPaymentProcessor.PaymentSystemName + "' was successfully registered on server.");
            // Reached only after every registration succeeded.
            GetLastMessageFromPinpad();
        }

        private void GetLastMessageFromPinpad()
        {
            PluginContext.Log.Info(".ctor :: GetLastMessage from pinpad");
            // A null result is logged as an unavailable device, and below it falls through to the
            // error message for the operator.
            var result = paymentSystem.GetLastMessage(null);

            PluginContext.Log.Warn($".ctor :: ({result?.RequestID ?? string.Empty}) :: OverallResult from GetLastMessage {result?.OriginalHeader[0]?.OverallResult ?? EnumOverallResult.DeviceUnavailable}");
            // Device unavailable, management, aborted and success all count as acceptable outcomes
            // and end quietly; a null result, a null first header or any other OverallResult falls
            // through to the error message.
            if (result != null && (result.OriginalHeader[0]?.OverallResult == EnumOverallResult.DeviceUnavailable || result.OriginalHeader[0]?.OverallResult == EnumOverallResult.Management || result.OriginalHeader[0]?.OverallResult == EnumOverallResult.Aborted || result.OriginalHeader[0]?.OverallResult == EnumOverallResult.Success)) return;
            PluginContext.Operations.AddErrorMessage(Language.Ctor_LastOperationFinishedUnSuccessful, CcvPaymentProcessor.PaymentSystemName);
        }

        private void CafeSessionOpenSubscribe((IReceiptPrinter Printer, IViewManager 
            ViewManager) obj)
        {
            // Starts a new stored shift when the cafe session opens; the printer and view manager
            // in the tuple are not used.
            PluginHelpers.CcvContext.OpenSession();
        }

        private void CafeSessionCloseSubscribe((IReceiptPrinter Printer, IViewManager ViewManager) obj)
        {
            obj.ViewManager.ChangeProgressBarMessage(Language.CafeSessionCloseSubscribe_SaveDataIntoArchiveDB);
            // Uncompleted operations are removed before the opened shift is copied into the
            // backup; each step runs through Extensions.WatchTimer.
            Extensions.WatchTimer(() => PluginHelpers.CcvContext.RemoveAllUnCompletedOperation());
            Extensions.WatchTimer(() => PluginHelpers.CcvBackup.AddShiftInBackup(PluginHelpers.CcvContext.GetOpenedSession()));

            // CloseShiftAction closes the stored session only when the reconciliation returns
            // data; otherwise the shift stays open after this handler ends.
            CloseShiftAction();

            PluginContext.Log.Info("Current shift is closed.");
        }

        public void Dispose()
        {
            // The dispatcher is stopped before the registrations and the processor are disposed.
            ShutdownUiDispatcher();
            subscriptions?.Dispose();
        }

        private static void InitializeUiDispatcher()
        {
            // When the host already runs a WPF Application, the plugin uses it and
            // ownsUiDispatcher stays false.
            if (Application.Current != null)
            {
                return;
            }

            using (var uiThreadStartedSignal = new ManualResetEvent(false))
            {
                // A dedicated STA thread runs a new Application whose explicit ShutdownMode keeps
                // it alive with no windows open, so later modal windows can be opened on its
                // dispatcher.
                var uiThread = new Thread(() =>
                {
                    var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                    StartupEventHandler startupHandler = null;
                    // The Startup handler signals once Run has started the dispatcher, then
                    // unsubscribes itself so it fires only once.
                    startupHandler = (s, e) =>
                    {
                        uiThreadStartedSignal.Set();
                        app.Startup -= startupHandler;
                    };
                    app.Startup += startupHandler;
                    app.Run();
                });

                uiThread.SetApartmentState(ApartmentState.STA);
                uiThread.Start();

                // Blocks the constructor until the Application exists, so Application.Current is
                // set for the calls that follow.
                uiThreadStartedSignal.WaitOne();
                ownsUiDispatcher = true;
            }
        }

        /// <summary>
        /// Stops the dispatcher the plugin created and waits for its thread to end. A front's own
        /// Application is left running.
        /// </summary>
        private static void ShutdownUiDispatcher()
        {
            if (!ownsUiDispatcher)
            {
                return;
            }

            // InvokeShutdown ends the UI thread's dispatcher loop; Join then waits until that
            // thread has exited.
            Application.Current.Dispatcher.InvokeShutdown();
            Application.Current.Dispatcher.Thread.Join();
        }

        /// <summary>
        /// Payment-screen handler; the order and the other tuple values are not used, and the menu
        /// is built with false for the Reconciliation flag.
        /// </summary>
        private void AddButtonToPaymentScreen((Data.Orders.IOrder Order,
            IOperationService OperationService, IViewManager ViewManager,
            (Guid, string, bool, string) archivedSaleAttr) obj)
        {
            ShowMenu(obj.ViewManager, false);
        }

        /// <summary>
        /// Shows the menu entries sorted by Id and runs the chosen action. Ids 10000, 10004 and
        /// 10010 act and return, other ids just return, and 10001, 10002 and 10003 each yield a
        /// CcvPaymentClass that is checked and printed after the switch.
        /// </summary>
        private void ShowMenu(IViewManager vm, bool Reconciliation = true)
        {
            var selectMenu = vm.ShowChooserPopup(Language.SelectMenu,
                PluginMenu.PluginScreenMenu(Reconciliation).OrderBy(x => x.Id).ToList(),
                menuSelectPluginMenu);

            // A cancelled chooser returns null and nothing happens.
            if (selectMenu is null)
            {
                return;
            }

            CcvPaymentClass reprint = null;
            PluginContext.Log.Debug("Show menu :" + selectMenu.Name + " started");

            switch (selectMenu.Id)
            {
                case 10000:
                {
                    // Copies the opened session into the backup once per iteration, 365 times,
                    // each call wrapped in its own WatchTimer inside an outer one.
                    Extensions.WatchTimer(() =>
                    {
                        for (int i = 0; i < 365; i++)
                        {
                            PluginContext.Log.Debug($"Iteration : {i}");

                            Extensions.WatchTimer(() =>
                            {
                                var id = PluginHelpers.CcvContext.GetOpenedSession();

                                PluginHelpers.CcvBackup.AddShiftInBackup(id);
                            });
                        }
                    });
                }
                    return;
                case 10001:
                    CcvWindow paymentWindow = null;

                    var source = new CancellationTokenSource();
                    PluginContext.Log.Debug("ShowMenu.10001 :: external screen started");
                    var aTask = new Task(() =>
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            try
                            {
                                // Builds a ticket reprint request with a fresh unique id; its
                                // result is read from the window after the dialog closes.
                                paymentWindow = new CcvWindow(EnumRequestType.TicketReprint, GeneratorHelpers.GenerateUniqId());

                                paymentWindow.ShowDialog();

                                source.Cancel();
                            }
                            catch (Exception e)
                            {
                                PluginContext.Log.Info(e.ToString());
                            }
                        });
                    });

                    // Start followed by Wait makes the call synchronous: this thread blocks until
                    // Dispatcher.Invoke returns, which happens only after ShowDialog ends.
                    aTask.Start();
                    aTask.Wait();

                    // If the window constructor or ShowDialog threw, paymentWindow stays null and
                    // so does reprint, which shows the "data not loaded" error below.
                    reprint = paymentWindow?.CvvPaymentClass;

                    PluginContext.Log.Debug("ShowMenu.10001 :: external screen finished");
                    break;
                case 10002:
                    PluginContext.Log.Debug("Show menu :" + Language.PrintLastCheque + " started");
                    // The as-cast yields null when the dialog returns anything but a number
                    // result; that path leaves reprint null and returns below with nothing
                    // printed.
                    var numberResult = vm.ShowInputDialog(Language.EnterChequeNumber, InputDialogTypes.Number) as NumberInputDialogResult;
                    if (numberResult != null)
                    {
                        // When nothing is found, an error is shown and the null check below
                        // returns.
                        var chequesByNumber = PluginHelpers.CcvContext.GetChequesByNumber(numberResult.Number);
                        if (chequesByNumber == null || chequesByNumber.Count == 0)
                        {
                            vm.ShowErrorPopup(string.Format(Language.BillNotFound, numberResult.Number));
                        }
                        else
                        {
                            // Null here means the operator cancelled the operation chooser.
                            reprint = GetMenuSelectByCheck(chequesByNumber, vm, numberResult.Number);

                            if (reprint == null) return;
                        }
                    }

                    // Also covers a cancelled number dialog and a cheque that was not found.
                    if (reprint == null) return;
                    break;
                case 10003:
                    // The calendar starts at today and allows only dates inside the fixed range
                    // given.
                    var selectedDate = vm.ShowCalendarPopup(DateTime.Now, Language.SelectDate, new DateTime(2022, 1, 1), new DateTime(2042, 1, 1));
                    if (!selectedDate.HasValue)
                    {
                        return;
                    }

                    var date = selectedDate.Value;

                    // Cheques of the chosen day are ordered by time and grouped by order number,
                    // so each number is offered once.
                    var chequesByDate = PluginHelpers
                        .CcvContext.GetChequesByDate(date.Date).OrderBy(z => z.CvvDateTime).GroupBy(x => x.OrderNumber);
                    if (chequesByDate is null)
                    {
                        vm.ShowErrorPopup(string.Format(Language.ShowMenu_OperationsOnDateOnCcvPinpadNotfound, date.ToString("dd MMM yyyy")));
                        return;
                    }

                    // Groups are keyed by the nullable OrderNumber; cheques without a number are left out.
                    var chequeNumbers = chequesByDate.Where(x => x.Key.HasValue).Select(x => x.Key.Value).ToList();

                    var selectedIndex = vm.ShowChooserPopup(string.Format(Language.ShowMenu_SelectChequeAt, date.ToString("dd MMM yyyy")),
                        chequeNumbers.Select(s => s.ToString()).ToList());

                    // A negative index means no choice was made.
                    if (selectedIndex < 0)
                    {
                        vm.ShowErrorPopup(Language.ShowMenu_NothingToSelect);
                        return;
                    }

                    // The chosen number is looked up again to get every operation stored under it.
                    var cheques = PluginHelpers.CcvContext.GetChequesByNumber(chequeNumbers[selectedIndex]);

                    if (cheques == null || cheques.Count == 0)
                    {
                        vm.ShowErrorPopup(string.Format(Language.BillNotFound, chequeNumbers[selectedIndex]));
                        return;
                    }
                    else
                    {
                        reprint = GetMenuSelectByCheck(cheques, vm, chequeNumbers[selectedIndex]);

                        if (reprint == null) return;
                    }

                    break;
                case 10004:
                    PluginContext.Log.Debug("ShowMenu.10004 :: external screen started");

                    CloseShiftAction();

                    PluginContext.Log.Debug("ShowMenu.10004 :: external screen finished");
                    return;
                case 10010:
                    PluginHelpers.CcvContext.OpenSession();
                    return;
                case 10005:
                case 10006:
                case 10007:
                case 10008:
                case 10009:
                    return;
                default:
                    return;
            }

            PluginContext.Log.Debug("Show menu :" + selectMenu.Name + " finished");

            // Cases 10002 and 10003 already return on null, so only a failed or empty reprint
            // window reaches this error.
            if (reprint == null)
            {
                PluginContext.Log.Error("reprint is null.");
                vm.ShowErrorPopup(Language.DataFromPinPadNotLoaded);
                return;
            }

            if (reprint.ErrorExist)
            {
                PluginContext.Log.Error("reprint.ErrorExist = true.");
                PluginContext.Log.Debug(reprint);
                vm.ShowErrorPopup(reprint.ErrorMessage);
                return;
            }

            // A non-empty string from the processor's check is treated as an error message and
            // blocks printing.
            var res = paymentSystem.ThrowsInCvvPaymentClass(null, reprint, false);
            if (!string.IsNullOrEmpty(res))
            {
                PluginContext.Log.Error("res = true. " + res);
                PluginContext.Log.Debug(reprint);
                vm.ShowErrorPopup(res);
                return;
            }

            vm.ChangeProgressBarMessage(Language.Printing);
            // Printer and journal data are printed separately, each only when present.
            if (reprint.Printer1 != null)
            {
                PrinterHelpers.PrintData(reprint.Printer1);
            }
            if (reprint.Journal1 != null)
            {
                PrinterHelpers.PrintData(reprint.Journal1);
            }
        }

        /// <summary>
        /// Shows a service-mode reconciliation window on the UI thread and blocks until it closes,
        /// in the same way as menu case 10001.
        /// </summary>
        private void CloseShiftAction()
        {
            PluginContext.Log.Debug("CloseShiftAction :: started.");
            var source = new CancellationTokenSource();
            CcvWindow paymentWindow = null;

            var aTask = new Task(() =>
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    try
                    {
                        paymentWindow = new CcvWindow(EnumRequestType.Reconciliation,
                            GeneratorHelpers.GenerateUniqId(), isService: true);

                        paymentWindow.ShowDialog();

                        source.Cancel();
                    }
                    catch (Exception e)
                    {
                        PluginContext.Log.Info(e.ToString());
                    }
                });
            });

            aTask.Start();
            aTask.Wait();

            var reconciliationResult = paymentWindow?.CvvPaymentClass;

            PluginContext.Log.Debug("ShowMenu.10004 :: external screen finished");
            PluginContext.Log.Debug(reconciliationResult);

            // Without reconciliation data no report is printed and the session stays open.
            if (reconciliationResult?.ServiceResponse?.Reconciliation == null)
            {
                PluginContext.Log.Debug("CloseShiftAction :: finished.");
                return;
            }

            // The report is XML passed to PrinterHelpers.PrintData: a heading element, then one
            // block of label and value pairs with a group per card circuit and a final total
            // group.
            var report = new XElement("doc");

            report.Add(new XElement("f2", Language.ShowMenu_ZReport));

            var rows = new XElement("f0");
            rows.Add(new XElement("np"));
            rows.Add(new XElement("pair", new XAttribute("left", Language.ShowMenu_Terminal), new XAttribute("right", Settings.Default.WorkstationID)));
            rows.Add(new XElement("pair", new XAttribute("left", Language.ShowMenu_TillShift),
                new XAttribute("right", reconciliationResult?.ServiceResponse?.Reconciliation.ShiftNumber)));
            rows.Add(new XElement("pair", new XAttribute("left", Language.ShowMenu_FirstTransactionDate),
                new XAttribute("right", reconciliationResult?.ServiceResponse?.Reconciliation.FirstTransactionDate.ToString("yyyy-MM-dd HH:mm:ss"))));
            rows.Add(new XElement("pair", new XAttribute("left", Language.ShowMenu_LastTransactionDate),
                new XAttribute("right", reconciliationResult?.ServiceResponse?.Reconciliation.LastTransactionDate.ToString("yyyy-MM-dd HH:mm:ss"))));
            // No CircuitTotals prints no circuits. A circuit with a null TotalAmount throws here.
            foreach (var row in reconciliationResult?.ServiceResponse?.Reconciliation.CircuitTotals ?? Enumerable.Empty<ServiceResponseReconciliationCircuitTotals>())
            {
                rows.Add(new XElement("np"));
                rows.Add(new XElement("left", row.CardCircuit));
                rows.Add(new XElement("pair", new XAttribute("left", Language.ShowMenu_NumberOfPayments), new XAttribute("right", row.NumberOfPayments)));
                // Each circuit amount is rounded to two decimals with midpoints going to even, so
                // 12.345 prints as 12.34 and 12.355 as 12.36.
                rows.Add(new XElement("pair", new XAttribute("left", Language.ShowMenu_TotalAmount), new XAttribute("right", decimal.Round(row.TotalAmount.Value, 2))));
            }
            rows.Add(new XElement("np"));
            rows.Add(new XElement("center", "Total"));
            // Totals are summed over the unrounded values and rounded once, so two circuits of
            // 1.005 each print 1.00 apiece but a total of 2.01; with no CircuitTotals they show 0
            // payments and 0.00.
            rows.Add(new XElement("pair", new XAttribute("left", Language.ShowMenu_NumberOfPayments), new XAttribute("right", reconciliationResult?.ServiceResponse?.Reconciliation.CircuitTotals?.Sum(x => x.NumberOfPayments) ?? 0)));
            rows.Add(new XElement("pair", new XAttribute("left", Language.ShowMenu_TotalAmount), new XAttribute("right", decimal.Round(reconciliationResult?.ServiceResponse?.Reconciliation.CircuitTotals?.Sum(x => x.TotalAmount.Value) ?? 0.00m, 2))));
            report.Add(rows);
            PrinterHelpers.PrintData(report);

            // The session is closed only after the report has been sent to the printer.
            PluginHelpers.CcvContext.CloseSession();

            PluginContext.Log.Debug("CloseShiftAction :: finished.");
        }

        /// <summary>
        /// Picks one operation from a cheque: a single entry is returned directly, and several are
        /// offered in a chooser. The list must not be empty; both callers check this first.
        /// </summary>
        private CcvPaymentClass GetMenuSelectByCheck(List<CcvPaymentClass> cheques, IViewManager vm, int chequeNumber)
        {
            CcvPaymentClass reprint = null;

            if (cheques.Count > 1)
            {
                List<PluginMenu> attrSource = new List<PluginMenu>();
                // The index counts every operation, including those skipped for a null
                // CardServiceResponse. That way menu Id i always maps to cheques[i].
                int i = 0;

                foreach (var item in cheques)
                {
                    if (item.CardServiceResponse != null)
                    {
                        var operatorSummInfo = string.Empty;
                        // Request types other than payment, refund and reversal get an empty
                        // label.
                        switch (item.CardServiceResponse.RequestType)
                        {
                            case EnumRequestType.CardPayment:
                                operatorSummInfo = Language.GetMenuSelectByCheck_Payment;
                                break;
                            case EnumRequestType.PaymentRefund:
                                operatorSummInfo = Language.GetMenuSelectByCheck_Refund;
                                break;
                            case EnumRequestType.PaymentReversal:
                                operatorSummInfo = Language.GetMenuSelectByCheck_Cancel;
                                break;
                        }
                        // Donation operations get the tips text between the type label and the
                        // sum, which ToCurrency formats.
                        attrSource.Add(new PluginMenu(i, $"{operatorSummInfo}{(item.IsDonation == 1 ? " " +  Language.GetMenuSelectByCheck_Tips + " " : string.Empty)} {item.Sum.ToCurrency()}"));
                    }
                    i++;
                }

                var selectMenu = vm.ShowChooserPopup(string.Format(Language.SelectOperationToChequeNo, chequeNumber), attrSource, menuSelectPluginMenu);
                if (selectMenu == null)
                {
                    return null;
                }

                // The chosen Id is the operation's position in cheques.
                reprint = cheques[selectMenu.Id];
            }
            else
            {
                reprint = cheques[0];
            }

            return reprint;
        }

        /// <summary>
        /// Plugins-menu handler; ShowMenu runs with the Reconciliation flag at its default of true.
        /// </summary>
        private void AddButtonToPluginsMenu((IViewManager ViewManager, IReceiptPrinter Printer) obj)
        {
            ShowMenu(obj.ViewManager);
        }
    }
}
