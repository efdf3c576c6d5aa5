/*
 * A modal window that sends one request to the pinpad through Channel0Client on a background task.
 * It shows the cashier-display text the terminal pushes and collects printer, journal and
 * e-journal output into CvvPaymentClass. The IsService flag chooses between a ServiceRequest and a
 * CardServiceRequest. The constructor stores the request parameters and subscribes to the
 * NotificationHelper streams, and ContentRendered starts initialize. On success the window closes
 * itself; on an exception it shows a message and reveals the Close button. An abort button can
 * send an AbortRequest while the main request is still waiting, and closing the window disposes
 * the subscriptions.
 */
namespace Brarovo.Front.Api.CcvPaymentPlugin.WpfWindow
{
    #region using
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Net.Sockets;
    using System.Reactive.Disposables;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using CcvWorker;
    using CcvWorker.Xsd;
    using Helpers;
    using Brarovo.Front.Api.CcvPaymentPlugin.Resources;
    // Window.Language (an XmlLanguage) hides the resource class by its plain name.
    using LanguageResources = Brarovo.Front.Api.CcvPaymentPlugin.Resources.Language;
    using Brarovo.Front.Api.Data.Orders;
    #endregion
    public partial class CcvWindow
    {
        public bool WindowResult;
        /// <summary>
        /// The result object is created by the parameterless constructor. Both initialize and the
        /// notification handlers write into it, and the caller reads it once the window has closed.
        /// </summary>
        public CcvPaymentClass CvvPaymentClass;
        /// <summary>
        /// These request parameters are assigned only by the parameterized constructor and are
        /// passed unchanged to RequestGenerator in initialize. With the parameterless constructor
        /// alone they keep their default values.
        /// </summary>
        private readonly EnumRequestType EnumRequestType;
        private readonly bool IsService;
        private readonly IOrder Order;
        private readonly CardServiceResponse CardServiceResponse;
        private readonly Guid? PaymentItemId;
        private readonly string RequestId;
        private readonly decimal Sum;
        private readonly bool IsDonation;

        /// <summary>
        /// Builds the controls, clears the status text and creates a fresh result object. The
        /// parameterized constructor runs this first through this(), so the controls exist before
        /// any subscription can touch them.
        /// </summary>
        public CcvWindow()
        {
            InitializeComponent();
            tblStatusMessage.Text = string.Empty;

            this.CvvPaymentClass = new CcvPaymentClass();
            // Starts with the abort button shown and Close hidden, so the user cannot simply
            // dismiss the window while a request is pending.
            this.btnCloseStatus(false);
        }

        /// <summary>
        /// This stays null if only the parameterless constructor runs, which is why
        /// CcvWindow_OnClosing disposes it with ?.
        /// </summary>
        private readonly CompositeDisposable subscriptions;

        /// <summary>
        /// Токен для возможных отмен запросов
        /// </summary>
        private CancellationTokenSource _ct;

        public CcvWindow(EnumRequestType _enumOperations, string requestId, IOrder _order = null, CardServiceResponse cardServiceResponse = null, bool isService = false, Guid? paymentItemId = null, decimal sum = 0, bool isDonation = false)
            : this()
        {
            PluginContext.Log.Debug("CcvWindow");

            this.EnumRequestType = _enumOperations;
            this.RequestId = requestId;
            this.Order = _order;
            this.CardServiceResponse = cardServiceResponse;
            this.IsService = isService;
            this.PaymentItemId = paymentItemId;
            this.IsDonation = isDonation;
            this.Sum = sum;

            // The cashier-display stream updates the status label, and the other three copy output
            // into CvvPaymentClass. All four are disposed together when the window closes.
            this.subscriptions = new CompositeDisposable
                {
                    NotificationHelper.CashierDisplayChanged.Subscribe(this.Cl_CashierDisplayEvent),
                    NotificationHelper.EJournalChanged.Subscribe(this.Cl_EJournalEvent),
                    NotificationHelper.JournalPrinterChanged.Subscribe(this.Cl_JournalPrinterEvent),
                    NotificationHelper.PrinterChanged.Subscribe(this.Cl_PrinterEvent)
                };

            // One token source is shared by the main request and the abort request, and
            // btnClose_Click hands it to TokenDestroy.
            this._ct = new CancellationTokenSource();
        }

        /// <summary>
        /// Exactly one of Close and abort is visible at a time. This touches controls directly, so
        /// it must run on the UI thread, which is why initialize calls it through the Dispatcher.
        /// </summary>
        private void btnCloseStatus(bool status)
        {
            PluginContext.Log.Debug("btnCloseStatus started");

            if (status)
            {
                this.btnClose.Visibility = Visibility.Visible;
                this.btnAbortTransaction.Visibility = Visibility.Hidden;
            }
            else
            {
                this.btnClose.Visibility = Visibility.Hidden;
                this.btnAbortTransaction.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Блокирует кнопку прерывания операции в случае завершения
        /// </summary>
        /// <param name="status">true - Работает, false - блокирует</param>
        private void buttonStatus(bool status)
        {
            // BeginInvoke lets this be called from the thread-pool task in initialize as well as
            // from the UI thread.
            this.Dispatcher?.BeginInvoke(
                new Action(
                    () =>
                        {
                            PluginContext.Log.Debug($"buttonStatus :: {status}");
                            this.btnAbortTransaction.IsEnabled = status;
                        }));
        }

        /// <summary>
        /// Disabling the button first blocks a second press from sending another abort. If the
        /// abort call throws, the error is only logged, and the abort button stays visible but
        /// disabled while Close stays hidden until initialize ends.
        /// </summary>
        private async void btnAbortTransaction_Click(object sender, RoutedEventArgs e)
        {
            PluginContext.Log.Debug("btnAbortTransaction_Click");

            // чтобы операция не продолжалась будем отменять её
            this.buttonStatus(false);

            // Publishing through NotificationHelper routes the text to Cl_CashierDisplayEvent, so
            // the cancel notice appears in the status label just like terminal text.
            NotificationHelper.CashierDisplayDelegatePublish(new List<DeviceRequestOutputTextLine>
                                                                 {
                                                                     new DeviceRequestOutputTextLine
                                                                         {
                                                                             Value =
                                                                                 LanguageResources.CancelOperation
                                                                         }
                                                                 });
            try
            {
                // The abort gets its own fresh unique id rather than reusing RequestId.
                var abortRequest = RequestGenerator.CardServiceRequestGen(EnumRequestType.AbortRequest, GeneratorHelpers.GenerateUniqId());
                abortRequest.ToXml();
                // The blocking TCP call runs on the thread pool to keep the UI responsive. The
                // continuation after await resumes on the UI thread, so btnCloseStatus can touch
                // the controls directly.
                await Task.Run(() => Channel0Client.RunTcpClient<CardServiceRequest, CardServiceResponse>(abortRequest, this._ct));

                PluginContext.Log.Debug("btnAbortTransaction_Click :: was pressed");
                btnCloseStatus(true);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("btnAbortTransaction_Click", ex);
            }
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            // The request starts only after the window has been drawn, and it runs on the thread
            // pool because RunTcpClient blocks until the terminal answers.
            Task.Run(this.initialize);
        }

        private async Task initialize()
        {
            PluginContext.Log.Debug("initialize");
            this.buttonStatus(true);
            try
            {
                // Only a card-service request receives the order, the earlier response, the
                // payment item, the sum and the donation flag. Whichever response is not requested
                // stays null.
                if (this.IsService)
                {
                    PluginContext.Log.Debug($"initialize :: Service request {this.EnumRequestType}");
                    var serviceRequest = RequestGenerator.ServiceRequestGen(this.EnumRequestType, this.RequestId);
                    this.CvvPaymentClass.ServiceResponse = Channel0Client.RunTcpClient<ServiceRequest, ServiceResponse>(serviceRequest, this._ct);
                }
                else
                {
                    PluginContext.Log.Debug($"initialize :: CardService request {this.EnumRequestType}");

                    var cardServiceRequest = RequestGenerator.CardServiceRequestGen(this.EnumRequestType, this.RequestId, this.Order, this.CardServiceResponse, this.PaymentItemId, this.Sum, this.IsDonation);
                    cardServiceRequest.ToXml();

                    this.CvvPaymentClass.CardServiceResponse = Channel0Client.RunTcpClient<CardServiceRequest, CardServiceResponse>(cardServiceRequest, this._ct);
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("initialize :: Error", e);

                // An exception whose inner exception is a SocketException maps to the
                // no-connection message, and any other inner exception maps to the see-log
                // message. An exception with no inner exception also gets the no-connection
                // message.
                if (e.InnerException != null)
                {
                    if (e.InnerException is SocketException)
                        // Произошел таймаут подключения (т.е. нет сети или ошибка связи)
                        this.CvvPaymentClass.ErrorMessage = LanguageResources.initialize_NoConnetcionWithPinpad;
                    else
                        // Произошла какая-то ошибка, посмотрите в лог
                        this.CvvPaymentClass.ErrorMessage = LanguageResources.initialize_UnknownErrorSeeLog;
                }
                else
                {
                    this.CvvPaymentClass.ErrorMessage = LanguageResources.initialize_NoConnetcionWithPinpad;
                }

                this.CvvPaymentClass.ErrorExist = true;
            }

            // Only an exception sets ErrorExist here, and any response received is stored as it
            // arrived. On error, the message goes to the status label and the Close button
            // appears, so the window stays open. Otherwise the window closes itself, and the
            // caller inspects the response. Both branches go through the Dispatcher because this
            // code runs on a thread-pool thread.
            if (this.CvvPaymentClass.ErrorExist != false)
            {
                this.Dispatcher?.InvokeAsync(
                    () =>
                        {
                            NotificationHelper.CashierDisplayDelegatePublish(
                                new List<DeviceRequestOutputTextLine>
                                    {
                                        new DeviceRequestOutputTextLine
                                            {
                                                Value = this.CvvPaymentClass.ErrorMessage
                                            }
                                    });
                            this.btnCloseStatus(true);
                        });
            }
            else
            {
                this.Dispatcher?.InvokeAsync(
                    () =>
                        {
                            PluginContext.Log.Debug("Closing window.");
                            // для остановки плашки
                            this.Close();
                            PluginContext.Log.Debug("initialize :: Close()");
                        });
            }
        }

        private void Cl_PrinterEvent(List<DeviceRequestOutputTextLine> list)
        {
            // The first output is kept in Printer1 and each later one overwrites Printer2. For
            // example, printouts A, B and C leave Printer1 holding A and Printer2 holding C.
            if (this.CvvPaymentClass.Printer1 == null) this.CvvPaymentClass.Printer1 = list.ConvertToXElement();
            else this.CvvPaymentClass.Printer2 = list.ConvertToXElement();
        }

        private void Cl_JournalPrinterEvent(List<DeviceRequestOutputTextLine> list)
        {
            // Uses the same first-then-latest rule as the printer handler, for the journal
            // printer.
            if (this.CvvPaymentClass.Journal1 == null) this.CvvPaymentClass.Journal1 = list.ConvertToXElement();
            else this.CvvPaymentClass.Journal2 = list.ConvertToXElement();
        }

        private void Cl_EJournalEvent(DeviceRequestOutputEJournal eJournal)
        {
            // Each new e-journal replaces the previous one, so only the last one is kept.
            this.CvvPaymentClass.EJournal = eJournal;
        }


        /// <summary>
        /// Lines are trimmed and joined with newlines, and a null line or value becomes an empty
        /// line. For example, "  PIN " followed by null gives "PIN\n". The shutdown check keeps
        /// updates that arrive after close from being marshalled.
        /// </summary>
        private void Cl_CashierDisplayEvent(List<DeviceRequestOutputTextLine> list)
        {
            // если Invoke вызывали после закрытия окна, то приложение падало
            if (this.Dispatcher.HasShutdownStarted)
                return;

            this.Dispatcher?.InvokeAsync(
                () =>
                    {
                        if (this.tblStatusMessage != null)
                            this.tblStatusMessage.Text = string.Join(
                                "\n",
                                list.Select(x => x?.Value?.Trim() ?? string.Empty));
                    });
        }


        /// <summary>
        /// Destroys the shared token before closing. Close then raises Closing, which disposes the
        /// subscriptions.
        /// </summary>
        private async void btnClose_Click(object sender, RoutedEventArgs e)
        {
            await
                this.Dispatcher?.BeginInvoke(
                    new Action(
                        () =>
                            {
                                Channel0Client.TokenDestroy(this._ct);
                                PluginContext.Log.Debug("Closing window by button.");
                                // для остановки плашки
                                this.Close();
                                PluginContext.Log.Debug("initialize :: btnClose_Click()");
                            }));
        }

        private void CcvWindow_OnClosing(object sender, CancelEventArgs e)
        {
            // After this, NotificationHelper no longer calls into the window, so any later device
            // output is not captured into CvvPaymentClass.
            this.subscriptions?.Dispose();
        }
    }
}
