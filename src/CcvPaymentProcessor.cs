/*
 * Implements the host's payment-processor interface for a card pin pad, covering an optional tip
 * prompt, card payment, refund or reversal, and silent follow-up payments for tips. CollectData
 * stores a serialized PaymentAdditionalData in the payment context. Pay, OnPaymentAdded,
 * CanPaySilently and PaySilently read it back, and ProcessTips rewrites it with card details. Pay,
 * ReturnPayment and EmergencyCancelPayment share one path: CheckOperation first asks the terminal
 * for its last message to recover an interrupted operation, then a CcvWindow dialog runs the
 * transaction on the dispatcher thread, and FinalWithSave updates the local operation store,
 * throws on a failed result and prints the slips. The card response that Pay saves as rollback
 * data is what the refund and reversal paths later read.
 */
using Brarovo.Front.Api.CcvPaymentPlugin.CcvWorker;
using Brarovo.Front.Api.CcvPaymentPlugin.CcvWorker.Xsd;
using Brarovo.Front.Api.CcvPaymentPlugin.Helpers;
using Brarovo.Front.Api.CcvPaymentPlugin.OrdersStorage;
using Brarovo.Front.Api.CcvPaymentPlugin.Properties;
using Brarovo.Front.Api.CcvPaymentPlugin.Resources;
using Brarovo.Front.Api.CcvPaymentPlugin.WpfWindow;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Brarovo.Front.Api.CcvPaymentPlugin
{
  /// <summary>
  /// Apart from subscriptions, no per-payment state is kept in fields. Everything about one payment
  /// travels through the IPaymentDataContext custom data and rollback data.
  /// </summary>
  public sealed class CcvPaymentProcessor : IPaymentProcessor, IDisposable
  {
    /// <summary>
    /// Holds the notification subscriptions opened by ReprintLastTicket. Each call replaces it with
    /// a new set and disposes that set before returning.
    /// </summary>
    private CompositeDisposable subscriptions;

    /// <summary>
    /// Answers from the SilentPay flag stored in the context's custom data; ProcessTips sets that
    /// flag to true for the tip donation it adds. Missing or unreadable data, or any other
    /// exception, is logged and gives false instead of propagating.
    /// </summary>
    public bool CanPaySilently(
      decimal sum,
      Guid? orderId,
      Guid paymentTypeId,
      IPaymentDataContext context)
    {
      PluginContext.Log.Debug("CanPaySilently :: started.");
      bool silentPay = false;
      try
      {
        string customData = context.GetCustomData();
        PaymentAdditionalData serializeObject = customData == null ? null : PluginHelpers.TryDeserialize<PaymentAdditionalData>(customData);
        if (serializeObject == null)
          throw new Exception("PaymentAdditionalData not exist .");
        PluginContext.Log.Debug("CanPaySilently :: PaymentAdditionalData exist. .");
        silentPay = serializeObject.SilentPay;
      }
      catch (Exception ex)
      {
        PluginContext.Log.Error("CanPaySilently :: " + ex.Message, ex);
      }
      PluginContext.Log.Debug(string.Format("CanPaySilently :: finished with result {0}.", silentPay));
      return silentPay;
    }

    /// <summary>
    /// Compared against each payment type's system key to find this plugin's payment type, and also
    /// returned to the host through the interface.
    /// </summary>
    public static string PaymentSystemKey = "CcvPayment";

    public static string PaymentSystemName = "CCV Payment";

    /// <summary>
    /// Re-queried from the host on every access, including once per element inside the ProcessTips
    /// lambdas. Among external payment types whose system key matches, the last one listed wins,
    /// and the result is null when none match.
    /// </summary>
    public static IPaymentType PaymentType => PluginContext.Operations.GetPaymentTypes().LastOrDefault(paymentType => paymentType.Kind == PaymentTypeKind.External && PluginContext.Operations.GetPaymentSystemKey(paymentType) == CcvPaymentProcessor.PaymentSystemKey);

    /// <summary>
    /// The explicit implementations forward to the public static fields, so assigning new values to
    /// those fields changes what the host sees.
    /// </summary>
    string IPaymentProcessor.PaymentSystemKey => CcvPaymentProcessor.PaymentSystemKey;

    string IPaymentProcessor.PaymentSystemName => CcvPaymentProcessor.PaymentSystemName;

    /// <summary>
    /// Empty. The subscriptions field is disposed by ReprintLastTicket itself at the end of each
    /// reprint.
    /// </summary>
    public void Dispose()
    {
    }

    /// <summary>
    /// Does nothing when a payment is deleted, and no terminal request is sent.
    /// </summary>
    public void OnPaymentDeleting(
      IOrder order,
      IPaymentItem paymentItem,
      IUser cashier,
      IReceiptPrinter printer,
      IViewManager viewManager,
      IPaymentDataContext context)
    {
    }

    /// <summary>
    /// Runs before the payment and always ends by writing a PaymentAdditionalData into the context,
    /// even with tipping disabled. Pay and OnPaymentAdded delete the payment item when that data is
    /// missing. With tipping enabled, the cashier picks how to enter a tip, and TipAmount, ToPay
    /// and the choice are stored.
    /// </summary>
    public void CollectData(
      Guid orderId,
      Guid paymentTypeId,
      IUser cashier,
      IReceiptPrinter printer,
      IViewManager viewManager,
      IPaymentDataContext context)
    {
      PaymentAdditionalData paymentAdditionalData = new PaymentAdditionalData()
      {
        SilentPay = false,
        TipAmount = 0M
      };
      // Chooser entries whose index is the choice tested below: 0 means a total including the tip,
      // 1 means the tip alone, and 2 skips tipping. The chosen text is also passed to the keypad
      // window.
      List<string> values = new List<string>()
      {
        Language.CollectData_AmountWithTipsAmount,
        Language.CollectData_TipsAmount,
        Language.CollectData_WithoutTips
      };
      // With tipping disabled, the defaults above are stored unchanged: no tip and SilentPay
      // false.
      if (Settings.Default.EnableTipping)
      {
        IOrder orderById = PluginContext.Operations.GetOrderById(orderId);
        // A null Payments collection leaves paidSum null, and then remainingSum is 0 instead of
        // the full order sum. For example, ResultSum 50 with payments summing 30 gives a
        // remainingSum of 20.
        decimal? paidSum = orderById.Payments?.Sum(x => x.Sum);
        decimal remainingSum = paidSum.HasValue ? orderById.ResultSum - paidSum.Value : 0M;
        int selectChoice = viewManager.ShowChooserPopup(string.Format(Language.CollectData_PayWithTipsOrderSumPayd, orderById.ResultSum.ToString("0.00"), remainingSum.ToString("0.00")), values, -1);
        paymentAdditionalData.Choice = selectChoice;
        // Any result other than 0 or 1, including the third entry, skips the keypad and leaves the
        // tip at 0.
        if (selectChoice == 0 || selectChoice == 1)
        {
          CancellationTokenSource source = new CancellationTokenSource();
          PluginContext.Log.Debug("CollectData :: external screen started");
          KeypadWindow keypad = null;
          // The task runs on a pool thread, but Dispatcher.Invoke marshals the window onto the
          // application's dispatcher thread, where ShowDialog blocks until the keypad closes. Wait
          // below keeps this method blocked until then. Exceptions inside are only logged, which
          // leaves keypad null or its Result unusable.
          Task keypadTask = new Task(() => Application.Current.Dispatcher.Invoke(() =>
          {
            try
            {
              keypad = new KeypadWindow(values[selectChoice], false, 9);
              keypad.ShowDialog();
              source.Cancel();
            }
            catch (Exception ex)
            {
              PluginContext.Log.Info(ex.ToString());
            }
          }));
          keypadTask.Start();
          keypadTask.Wait();
          decimal result;
          // Zero, negative or unparsable input leaves TipAmount at 0 and ToPay unset, so the
          // payment proceeds without a tip.
          if (keypad != null && decimal.TryParse(keypad.Result, out result) && result > 0.0M)
          {
            switch (selectChoice)
            {
              // Choice 0 treats the entry as a total that includes the tip. With a remainingSum of
              // 20 and an input of 25, TipAmount becomes 5 and ToPay 20. An entry equal to or
              // below remainingSum is rejected with a popup, and no tip is recorded.
              case 0:
                if (result > remainingSum)
                {
                  paymentAdditionalData.TipAmount = result - remainingSum;
                  paymentAdditionalData.ToPay = result - paymentAdditionalData.TipAmount;
                  break;
                }
                viewManager.ShowOkPopup(PluginHelpers.FrontName, Language.CollectData_AmountWithTipsLessOrderSumSumNotAccepted);
                break;
              // Choice 1 treats the entry as the tip alone. An input of 5 gives TipAmount 5 and
              // ToPay equal to remainingSum, which is 20 in the example above.
              case 1:
                paymentAdditionalData.TipAmount = result;
                paymentAdditionalData.ToPay = remainingSum;
                break;
            }
          }
        }
        PluginContext.Log.Debug("CollectData :: external screen finished");
        // Confirms an accepted tip to the cashier; rejected or skipped entries show nothing.
        if (paymentAdditionalData.TipAmount > 0M)
          viewManager.ShowOkPopup(PluginHelpers.FrontName, string.Format(Language.CollectData_YourTipping, paymentAdditionalData.TipAmount.ToString("0.00")));
      }
      // SilentPay false marks this as a cashier-driven payment. Only the donation copy built by
      // ProcessTips carries true.
      context.SetCustomData(PluginHelpers.TrySerialize(paymentAdditionalData));
    }

    /// <summary>
    /// Always sends a reversal for the payment whose card response Pay saved as rollback data. It
    /// follows the same recover, window and finalize sequence as ReturnPayment.
    /// </summary>
    public void EmergencyCancelPayment(
      decimal sum,
      Guid? orderId,
      Guid paymentTypeId,
      Guid transactionId,
      IPointOfSale pointOfSale,
      IUser cashier,
      IReceiptPrinter printer,
      IViewManager viewManager,
      IPaymentDataContext context)
    {
      Extensions.WatchTimer(() =>
      {
        EnumRequestType requestType = EnumRequestType.PaymentReversal;
        PluginContext.Log.Debug(string.Format("====================================[ Operation {0} started ]===============================================", requestType));
        // orderId must have a value, because .Value throws InvalidOperationException when it is
        // null.
        IOrder order = PluginContext.Operations.TryGetOrderById(orderId.Value);
        CcvPaymentClass cvvOperation = null;
        // Without the saved response there is nothing to reverse, so the operation stops before
        // the terminal is contacted.
        CardServiceResponse refundResponse = context.GetRollbackData<CardServiceResponse>();
        if (refundResponse == null)
          throw new PaymentActionFailedException(Language.OperationNotFoundInLocalDb);
        ((string RequestId, CcvOrder OperationInstance) operation, bool paymentSkipped) check = this.CheckOperation(requestType, order, paymentTypeId, transactionId, viewManager, context, true);
        (string RequestId, CcvOrder OperationInstance) operation = check.operation;
        // CheckOperation is called with isDonation true, so a recovered operation does not set
        // report info. When it returns paymentSkipped, an interrupted operation was recovered and
        // finalized from the terminal's last message, and no new reversal is sent.
        if (check.paymentSkipped)
          return;
        CancellationTokenSource source = new CancellationTokenSource();
        CcvWindow paymentWindow = null;
        PluginContext.Log.Debug("EmergencyCancelPayment :: external screen started");
        // Uses the same dispatcher pattern as the keypad in CollectData. The dialog runs the
        // reversal against the saved response, and this thread waits until the dialog closes.
        Task windowTask = new Task(() => Application.Current.Dispatcher.Invoke(() =>
        {
          try
          {
            paymentWindow = new CcvWindow(requestType, operation.RequestId, order, refundResponse, false, null, 0M, false);
            paymentWindow.ShowDialog();
            source.Cancel();
          }
          catch (Exception ex)
          {
            PluginContext.Log.Info(ex.ToString());
          }
        }));
        windowTask.Start();
        windowTask.Wait();
        PluginContext.Log.Debug("EmergencyCancelPayment :: external screen finished");
        cvvOperation = paymentWindow?.CvvPaymentClass ?? new CcvPaymentClass();
        // FinalWithSave throws for the failure results that CheckOveralResult lists, so the finish
        // log line is reached only when the result passes that check.
        this.FinalWithSave(operation.OperationInstance, order, cvvOperation);
        PluginContext.Log.Debug(string.Format("====================================[ Operation {0} finished ]===============================================", requestType));
      });
    }

    /// <summary>
    /// Silent cancellation is refused with NotSupportedException.
    /// </summary>
    public void EmergencyCancelPaymentSilently(
      decimal sum,
      Guid? orderId,
      Guid paymentTypeId,
      Guid transactionId,
      IPointOfSale pointOfSale,
      IUser cashier,
      IReceiptPrinter printer,
      IPaymentDataContext context)
    {
      throw new NotSupportedException();
    }

    /// <summary>
    /// Creates the local operation record first, then asks the terminal for its last message. Only
    /// when that message was a success for a stored, uncompleted operation of this same order does
    /// it reprint the ticket, rebuild the card response, finalize it and return paymentSkipped
    /// true, so the caller does not charge or refund again. In every other case it returns the new
    /// operation with paymentSkipped false. If the stored operation is uncompleted and belongs to
    /// another order, it first asks the cashier whether to continue.
    /// </summary>
    private ((string RequestId, CcvOrder OperationInstance) operation, bool paymentSkipped) CheckOperation(
      EnumRequestType requestType,
      IOrder order,
      Guid paymentItemId,
      Guid transactionId,
      IViewManager viewManager,
      IPaymentDataContext context,
      bool isDonation = false)
    {
      return Extensions.WatchTimer<((string RequestId, CcvOrder OperationInstance) operation, bool paymentSkipped)>(() =>
      {
        (string RequestId, CcvOrder OperationInstance) operation = this.GetRequestId(requestType, order, paymentItemId, transactionId, isDonation);
        // Passing viewManager makes GetLastMessage throw unless the terminal answered Success,
        // Aborted or Failure. It also updates the progress message.
        CardServiceResponse resultLM = this.GetLastMessage(viewManager);
        PluginContext.Log.Warn(string.Format("Pay ({0}) :: OverallResult from GetLastMessage {1}", resultLM.RequestID, resultLM.OriginalHeader[0].OverallResult));
        // A non-success last message leaves nothing to recover, so the caller proceeds with the
        // new operation.
        if (resultLM.OriginalHeader[0].OverallResult != EnumOverallResult.Success)
          return (operation, false);
        CcvPaymentClass cvvOperation = this.ReprintLastTicket(viewManager, resultLM.RequestID);
        // Looks up the local record by the request id in the last message's original header,
        // linking the terminal's last transaction to a stored operation.
        CcvOrder resultOperation = PluginHelpers.CcvContext.GetOperationByCcvId(resultLM.OriginalHeader?[0].RequestID);
        if (resultOperation != null && resultOperation.OrderId == order.Id)
        {
          PluginContext.Log.Debug("CheckOperation (true) :: resultOperation != null && resultOperation.OrderId == order.Id");
          if (!resultOperation.OperationCompleted)
          {
            PluginContext.Log.Debug("CheckOperation (true) :: resultOperation != null && (!resultOperation?.OperationCompleted ?? false)");
            PluginContext.Log.Debug("Pay ::  resultOperation != null && !resultOperation.OperationCompleted");
            PluginContext.Log.Debug("Pay ::  resultLM.OriginalHeader?[0].RequestID : " + resultLM.OriginalHeader?[0].RequestID);
            PluginContext.Log.Warn("GetLastMessage :: Closing this payment wo pay.");
            // A failed reprint has no card response; FinalWithSave then throws its error message.
            if (cvvOperation.CardServiceResponse == null)
              this.FinalWithSave(operation.OperationInstance, order, cvvOperation, true);
            // Overwrites the reprint response's id and tender with those of the last message, so
            // the response saved as rollback data describes the recovered transaction.
            cvvOperation.CardServiceResponse.RequestID = resultLM.OriginalHeader?[0].RequestID;
            // Copies the tender field by field. Missing authorisation values stay null, the three
            // request flags default to false, and a missing total amount value becomes 0.
            CardServiceResponseTender lastTender = resultLM.Tender[0];
            cvvOperation.CardServiceResponse.Tender = new List<CardServiceResponseTender>()
            {
              new CardServiceResponseTender()
              {
                LanguageCode = lastTender.LanguageCode,
                Authorisation = new CardServiceResponseTenderAuthorisation()
                {
                  TimeStamp = lastTender?.Authorisation?.TimeStamp,
                  AcquirerBatch = lastTender?.Authorisation?.AcquirerBatch,
                  AcquirerBatchPending = lastTender?.Authorisation?.AcquirerBatchPending,
                  ApprovalCode = lastTender?.Authorisation?.ApprovalCode,
                  CardBrandId = lastTender?.Authorisation?.CardBrandId,
                  CardCircuit = lastTender?.Authorisation?.CardCircuit,
                  CardPAN = lastTender?.Authorisation?.CardPAN,
                  CardToken = lastTender?.Authorisation?.CardToken,
                  CountryCode = lastTender?.Authorisation?.CountryCode,
                  ExpiryDate = lastTender?.Authorisation?.ExpiryDate,
                  MaskedCardNumber = lastTender?.Authorisation?.MaskedCardNumber,
                  ReceiptCopies = lastTender?.Authorisation?.ReceiptCopies,
                  RelatedRequestType = lastTender?.Authorisation?.RelatedRequestType,
                  RequestIdentification = lastTender?.Authorisation?.RequestIdentification ?? false,
                  RequestMerchantSignature = lastTender?.Authorisation?.RequestMerchantSignature ?? false,
                  RequestSignature = lastTender?.Authorisation?.RequestSignature ?? false,
                  Token = lastTender?.Authorisation?.Token
                },
                TotalAmount = new CardServiceResponseTenderTotalAmount()
                {
                  Currency = lastTender?.TotalAmount.Currency,
                  Value = lastTender?.TotalAmount.Value ?? 0M
                }
              }
            };
            // Appends the last message's tender text lines, when there are any, to the rebuilt
            // tender.
            if (resultLM.Tender[0].Text != null && resultLM.Tender[0].Text.Any())
              cvvOperation.CardServiceResponse.Tender[0].Text.AddRange(resultLM.Tender[0].Text);
            // With afterTicket set, FinalWithSave deletes the new operation record and returns
            // what UpdateAfterTicketReprint reports. A false result sends the caller down the
            // normal path without saving rollback data.
            if (!this.FinalWithSave(operation.OperationInstance, order, cvvOperation, true))
              return (operation, false);
            // Saved so that ReturnPayment and EmergencyCancelPayment can later refund or reverse
            // the recovered transaction.
            context.SetRollbackData(cvvOperation.CardServiceResponse);
            // The refund and reversal callers pass isDonation true, so only a recovered payment
            // sets card info for reports.
            if (!isDonation)
            {
              PluginContext.Log.Debug("CheckOperation :: (SetInfoForReports) - " + (cvvOperation?.EJournal?.CardInfo?.CardNumber ?? string.Empty) + " / " + (cvvOperation?.EJournal?.CardInfo?.CardLabelName ?? string.Empty));
              context.SetInfoForReports(cvvOperation?.EJournal?.CardInfo?.CardNumber ?? string.Empty, cvvOperation?.EJournal?.CardInfo?.CardLabelName ?? string.Empty);
            }
            PluginContext.Log.Debug(string.Format("====================================[ Operation {0} finished w/o payment ]===============================================", requestType));
            return (operation, true);
          }
          PluginContext.Log.Debug("CheckOperation (false) :: resultOperation != null && resultOperation.OrderId == order.Id");
          PluginContext.Log.Debug("CheckOperation (false) :: resultLM.OriginalHeader[0].OverallResult == EnumOverallResult.Failure");
          return (operation, false);
        }
        if (resultOperation == null)
          PluginContext.Log.Debug("CheckOperation :: resultOperation is null");
        else if (resultOperation.OperationCompleted)
        {
          PluginContext.Log.Debug("CheckOperation :: resultOperation != null && resultOperation.OperationCompleted");
        }
        else
        {
          PluginContext.Log.Debug("CheckOperation :: resultOperation != null && resultOperation.OrderId != order.Id");
          // An unfinished operation from another order is only reported here. Declining throws and
          // cancels; accepting continues with a new operation, and the other record is left
          // untouched.
          if (!viewManager.ShowYesNoPopup(CcvPaymentProcessor.PaymentSystemName, string.Format(Language.FoundUncompletedOperationContinue, resultOperation.OrderNumber)))
            throw new PaymentActionFailedException(Language.CcvPaymentProcessor_FinalWithSave_CancelOperationError);
        }
        return (operation, false);
      });
    }

    /// <summary>
    /// Maps every non-success terminal result to a message. With throwded set, it prints any slips
    /// first and then throws, so the guest still gets the failure slip. Success gives an empty
    /// string.
    /// </summary>
    private string CheckOveralResult(
      CcvOrder ccvOrder,
      CcvPaymentClass ccvPaymentClass,
      EnumOverallResult result,
      bool throwded)
    {
      // PrintLastTicket is grouped with the failures, so it is never treated as a success here.
      // Unlisted results fall to the default and pass.
      switch (result)
      {
        case EnumOverallResult.PrintLastTicket:
        case EnumOverallResult.Failure:
        case EnumOverallResult.DeviceUnavailable:
        case EnumOverallResult.Management:
        case EnumOverallResult.Aborted:
        case EnumOverallResult.TimedOut:
        case EnumOverallResult.MissingMandatoryData:
        case EnumOverallResult.FormatError:
        case EnumOverallResult.ValidationError:
          if (throwded)
          {
            PluginContext.Log.Error("CheckOveralResult :: " + result.ToString() + " ");
            this.PrintSlip(ccvPaymentClass);
            throw new PaymentActionFailedException(string.Format(Language.OperationFailedOnPinpad, result.ToString()));
          }
          return string.Format(Language.OperationFailedOnPinpad, result.ToString());
        default:
          return string.Empty;
      }
    }

    /// <summary>
    /// The common end step after the terminal dialog or a ticket reprint. It throws the stored
    /// message when ErrorExist is set, and the cancel-operation error when neither response type is
    /// present. Then it updates the local store, lets ThrowsInCvvPaymentClass print slips and throw
    /// for failure results, and prints the slips of a result that passes. It returns the reprint
    /// check only when afterTicket is set, and false otherwise.
    /// </summary>
    private bool FinalWithSave(
      CcvOrder cvvOrder,
      IOrder order,
      CcvPaymentClass ccvPaymentClass,
      bool afterTicket = false)
    {
      return Extensions.WatchTimer(() =>
      {
        PluginContext.Log.Debug("FinalWithSave started.");
        bool justReprintCheck = false;
        if (cvvOrder == null)
          PluginContext.Log.Error("cvvOrder null");
        if (ccvPaymentClass == null)
          PluginContext.Log.Error("FinalWithSave :: ccvPaymentClass null");
        if (ccvPaymentClass.ErrorExist)
        {
          PluginContext.Log.Error("FinalWithSave :: ccvPaymentClass.ErrorExist");
          PluginContext.Log.Debug(ccvPaymentClass);
          throw new PaymentActionFailedException(ccvPaymentClass.ErrorMessage);
        }
        if (ccvPaymentClass.CardServiceResponse == null && ccvPaymentClass.ServiceResponse == null)
        {
          PluginContext.Log.Error("FinalWithSave :: ccvPaymentClass.CardServiceResponse is null && ccvPaymentClass.ServiceResponse is null");
          PluginContext.Log.Error(Language.CcvPaymentProcessor_FinalWithSave_CancelOperationError);
          PluginContext.Log.Debug(ccvPaymentClass);
          throw new PaymentActionFailedException(Language.CcvPaymentProcessor_FinalWithSave_CancelOperationError);
        }
        if (afterTicket)
        {
          // After a reprint, the recovered transaction updates its stored record for this order.
          // The newly created operation record is deleted, because no new terminal request was
          // made for it.
          justReprintCheck = PluginHelpers.CcvContext.UpdateAfterTicketReprint(ccvPaymentClass, order.Id);
          if (cvvOrder != null)
            PluginHelpers.CcvContext.DeleteOperation(cvvOrder);
        }
        else
        {
          // CardServiceResponse takes precedence, and ServiceResponse is read only when it is
          // null. Success and Failure are saved with the order, and the aborted or invalid results
          // listed below delete the pending record. Any other result, such as DeviceUnavailable,
          // leaves the store unchanged.
          switch (ccvPaymentClass.CardServiceResponse?.OverallResult ?? ccvPaymentClass.ServiceResponse.OverallResult)
          {
            case EnumOverallResult.Success:
            case EnumOverallResult.Failure:
              PluginHelpers.CcvContext.SaveOperation(order, ccvPaymentClass);
              break;
            case EnumOverallResult.PrintLastTicket:
            case EnumOverallResult.Management:
            case EnumOverallResult.Aborted:
            case EnumOverallResult.TimedOut:
            case EnumOverallResult.FormatError:
            case EnumOverallResult.ValidationError:
            case EnumOverallResult.MissingMandatoryData:
              if (cvvOrder == null)
                break;
              PluginHelpers.CcvContext.DeleteOperation(cvvOrder);
              break;
          }
        }
        // Throws for the failure results, so the PrintSlip call below runs only for results that
        // pass this check.
        this.ThrowsInCvvPaymentClass(cvvOrder, ccvPaymentClass);
        this.PrintSlip(ccvPaymentClass);
        PluginContext.Log.Debug("FinalWithSave finished.");
        return justReprintCheck;
      });
    }

    /// <summary>
    /// Sends a RepeatLastMessage request with a fresh id through Channel0Client. Without a
    /// viewManager, the response is returned unchecked and may be null. With a viewManager, any
    /// result other than Success, Aborted or Failure throws Pay_RequestFailed, and that includes a
    /// null response, because its null result matches none of the three.
    /// </summary>
    public CardServiceResponse GetLastMessage(IViewManager viewManager = null)
    {
      return Extensions.WatchTimer(() =>
      {
        PluginContext.Log.Debug("GetLastMessage started");
        CardServiceResponse responseDataFromPinpad = Channel0Client.RunTcpClient<CardServiceRequest, CardServiceResponse>(RequestGenerator.CardServiceRequestGen(EnumRequestType.RepeatLastMessage, GeneratorHelpers.GenerateUniqId(), null), null, viewManager);
        PluginContext.Log.Debug(string.Format("GetLastMessage :: Response Original OverallResult : {0}", responseDataFromPinpad?.OverallResult));
        if (viewManager != null)
        {
          EnumOverallResult? overallResult = responseDataFromPinpad?.OverallResult;
          if (overallResult != EnumOverallResult.Success && overallResult != EnumOverallResult.Aborted && overallResult != EnumOverallResult.Failure)
            throw new PaymentActionFailedException(Language.Pay_RequestFailed);
          viewManager.ChangeProgressBarMessage(Language.Pay_GetLastMessageFromPinpad);
        }
        PluginContext.Log.Debug("GetLastMessage finished");
        return responseDataFromPinpad;
      });
    }

    /// <summary>
    /// Creates the local operation record for this request before the terminal is contacted. It
    /// returns the record's CvvId as the request id, or an empty string when the record has none.
    /// </summary>
    public (string RequestId, CcvOrder OperationInstance) GetRequestId(
      EnumRequestType enumRequestType,
      IOrder order,
      Guid? paymentItemId,
      Guid transactionId,
      bool isDonation = false)
    {
      PluginContext.Log.Debug("GetRequestId started");
      string RequestId = string.Empty;
      CcvOrder OperationInstance = PluginHelpers.CcvContext.CreateOperation(enumRequestType, order, paymentItemId, transactionId, isDonation);
      if (!string.IsNullOrEmpty(OperationInstance.CvvId))
        RequestId = OperationInstance.CvvId;
      PluginContext.Log.Debug("GetRequestId finished");
      return (RequestId, OperationInstance);
    }

    /// <summary>
    /// Prints whichever slips were collected, in the order Printer1, Journal1, Printer2, Journal2,
    /// and skips null ones.
    /// </summary>
    private void PrintSlip(CcvPaymentClass ccvPaymentClass)
    {
      if (ccvPaymentClass.Printer1 != null)
        PrinterHelpers.PrintData(ccvPaymentClass.Printer1);
      if (ccvPaymentClass.Journal1 != null)
        PrinterHelpers.PrintData(ccvPaymentClass.Journal1);
      if (ccvPaymentClass.Printer2 != null)
        PrinterHelpers.PrintData(ccvPaymentClass.Printer2);
      if (ccvPaymentClass.Journal2 == null)
        return;
      PrinterHelpers.PrintData(ccvPaymentClass.Journal2);
    }

    /// <summary>
    /// Asks the terminal to reprint its last ticket and gathers what it sends meanwhile through
    /// notification subscriptions. Display text goes to the progress bar, while e-journal and slip
    /// data go into a new CcvPaymentClass. Any exception from the request replaces the whole
    /// result, collected slips included, with an error object carrying
    /// Pay_OperationNotCompletedCheckPinPad, which FinalWithSave later throws.
    /// </summary>
    private CcvPaymentClass ReprintLastTicket(IViewManager viewManager, string operationRequestId)
    {
      PluginContext.Log.Debug(" ReprintLastTicket (" + operationRequestId + ") started.");
      CcvPaymentClass ccvPaymentClass = new CcvPaymentClass();
      this.subscriptions = new CompositeDisposable();
      // Display lines are trimmed, null entries become empty strings, and the lines are joined one
      // per line.
      this.subscriptions.Add(NotificationHelper.CashierDisplayChanged.Subscribe(message => viewManager.ChangeProgressBarMessage(string.Join("\n", message.Select(x => (x?.Value)?.Trim() ?? string.Empty)))));
      this.subscriptions.Add(NotificationHelper.EJournalChanged.Subscribe(ejournal => ccvPaymentClass.EJournal = ejournal));
      this.subscriptions.Add(NotificationHelper.JournalPrinterChanged.Subscribe(jprinter =>
      {
        // The first journal slip fills Journal1 and any later one goes to Journal2, so a third
        // slip overwrites the second. The printer slots below work the same way.
        if (ccvPaymentClass.Journal1 == null)
          ccvPaymentClass.Journal1 = PrinterHelpers.ConvertToXElement(jprinter);
        else
          ccvPaymentClass.Journal2 = PrinterHelpers.ConvertToXElement(jprinter);
      }));
      this.subscriptions.Add(NotificationHelper.PrinterChanged.Subscribe(printer =>
      {
        if (ccvPaymentClass.Printer1 == null)
          ccvPaymentClass.Printer1 = PrinterHelpers.ConvertToXElement(printer);
        else
          ccvPaymentClass.Printer2 = PrinterHelpers.ConvertToXElement(printer);
      }));
      try
      {
        viewManager.ChangeProgressBarMessage(Language.Pay_PrintLastTicket);
        string uniqId = GeneratorHelpers.GenerateUniqId();
        CardServiceRequest source = RequestGenerator.CardServiceRequestGen(EnumRequestType.TicketReprint, uniqId, null);
        source.ToXml();
        ccvPaymentClass.CardServiceResponse = Channel0Client.RunTcpClient<CardServiceRequest, CardServiceResponse>(source, null, null);
      }
      catch
      {
        ccvPaymentClass = new CcvPaymentClass()
        {
          ErrorExist = true,
          ErrorMessage = Language.Pay_OperationNotCompletedCheckPinPad
        };
      }
      finally
      {
        PluginContext.Log.Debug(" ReprintLastTicket (" + operationRequestId + ") finished.");
      }
      // Disposed after the request completes or fails, so notifications from later operations no
      // longer reach this result object.
      this.subscriptions?.Dispose();
      return ccvPaymentClass;
    }

    /// <summary>
    /// Checks CardServiceResponse first and ServiceResponse only when it is null. With neither
    /// present, it returns WrongDataFromPinpad without throwing, even when throwded is true.
    /// </summary>
    public string ThrowsInCvvPaymentClass(
      CcvOrder cvvOrder,
      CcvPaymentClass ccvPaymentClass,
      bool throwded = true)
    {
      CardServiceResponse cardServiceResponse = ccvPaymentClass.CardServiceResponse;
      if (cardServiceResponse != null)
        return this.CheckOveralResult(cvvOrder, ccvPaymentClass, cardServiceResponse.OverallResult, throwded);
      ServiceResponse serviceResponse = ccvPaymentClass.ServiceResponse;
      if (serviceResponse != null)
        return this.CheckOveralResult(cvvOrder, ccvPaymentClass, serviceResponse.OverallResult, throwded);
      return Language.WrongDataFromPinpad;
    }

    /// <summary>
    /// Missing tipping data removes the newly added payment item and fails the operation. With a
    /// positive tip, the item's sum is set to ToPay, so the item holds only the order share. For
    /// example, an input of 25 under choice 0 with 20 remaining sets the item to 20.
    /// </summary>
    public void OnPaymentAdded(
      IOrder order,
      IPaymentItem paymentItem,
      IUser cashier,
      IOperationService operationService,
      IReceiptPrinter printer,
      IViewManager viewManager,
      IPaymentDataContext context)
    {
      PaymentAdditionalData serializeObject = PluginHelpers.TryDeserialize<PaymentAdditionalData>(context.GetCustomData());
      if (serializeObject == null)
      {
        operationService.DeletePaymentItem(paymentItem, operationService.GetOrderById(order.Id), PluginHelpers.GetCredentials(operationService));
        throw new PaymentActionFailedException("Tipping data not exist.");
      }
      if (serializeObject == null || !(serializeObject.TipAmount > 0M))
        return;
      operationService.ChangePaymentItemSum(serializeObject.ToPay, null, null, paymentItem, operationService.GetOrderById(order.Id), PluginHelpers.GetCredentials(operationService));
    }

    /// <summary>
    /// Editing before payment is refused with NotSupportedException.
    /// </summary>
    public bool OnPreliminaryPaymentEditing(
      IOrder order,
      IPaymentItem paymentItem,
      IUser cashier,
      IOperationService operationService,
      IReceiptPrinter printer,
      IViewManager viewManager,
      IPaymentDataContext context)
    {
      throw new NotSupportedException();
    }

    /// <summary>
    /// Charges the card for the sum plus any stored tip through a CcvWindow dialog, unless
    /// CheckOperation recovers an interrupted payment instead. On success it shows any signature or
    /// identity checks the terminal asked for, saves the card response as rollback data, reports
    /// the card details and hands the tip to ProcessTips.
    /// </summary>
    public void Pay(
      decimal sum,
      IOrder order,
      IPaymentItem paymentItem,
      Guid transactionId,
      IPointOfSale pointOfSale,
      IUser cashier,
      IOperationService operationService,
      IReceiptPrinter printer,
      IViewManager viewManager,
      IPaymentDataContext context)
    {
      // Captured by the lambda and raised by the tip. For example, a sum of 20 with a TipAmount of
      // 5 charges 25 on the terminal, once the cashier confirms that total.
      decimal newSum = sum;
      Extensions.WatchTimer(() =>
      {
        PaymentAdditionalData tipping = PluginHelpers.TryDeserialize<PaymentAdditionalData>(context.GetCustomData());
        if (tipping == null)
        {
          operationService.DeletePaymentItem(paymentItem, operationService.GetOrderById(order.Id), PluginHelpers.GetCredentials(operationService));
          throw new PaymentActionFailedException("Tipping data not exist.");
        }
        if (tipping.TipAmount > 0M)
        {
          newSum += tipping.TipAmount;
          if (!viewManager.ShowYesNoPopup(PluginHelpers.FrontName, string.Format(Language.CcvPaymentProcessor_Pay_TotalWithTipsContinue, newSum)))
            throw new PaymentActionCancelledException();
        }
        EnumRequestType requestType = EnumRequestType.CardPayment;
        CcvPaymentClass cvvOperation = null;
        // Checked after the tip prompt, so a zero sum is refused even when a tip was entered.
        if (sum == 0M)
          throw new PaymentActionFailedException(Language.SumCantbeNull);
        PluginContext.Log.Debug(string.Format("====================================[ Operation {0} started ]===============================================", requestType));
        ((string RequestId, CcvOrder OperationInstance) operation, bool paymentSkipped) check = this.CheckOperation(requestType, order, paymentItem.Id, transactionId, viewManager, context);
        (string RequestId, CcvOrder OperationInstance) operation = check.operation;
        // A recovered payment already saved its rollback data and report info inside
        // CheckOperation, so nothing below runs for it, ProcessTips included.
        if (check.paymentSkipped)
          return;
        CancellationTokenSource source = new CancellationTokenSource();
        CcvWindow paymentWindow = null;
        PluginContext.Log.Debug("Pay :: external screen started");
        // The dialog receives paymentItem.Id and newSum, so the terminal charges the amount that
        // includes the tip.
        Task windowTask = new Task(() => Application.Current.Dispatcher.Invoke(() =>
        {
          try
          {
            paymentWindow = new CcvWindow(requestType, operation.RequestId, order, null, false, paymentItem.Id, newSum, false);
            paymentWindow.ShowDialog();
            source.Cancel();
          }
          catch (Exception ex)
          {
            PluginContext.Log.Info(ex.ToString());
          }
        }));
        windowTask.Start();
        windowTask.Wait();
        PluginContext.Log.Debug("Pay :: external screen finished");
        // A window that failed to open leaves paymentWindow null; the failure is logged inside the
        // dispatcher call, and the empty result makes FinalWithSave cancel the operation.
        cvvOperation = paymentWindow?.CvvPaymentClass ?? new CcvPaymentClass();
        this.FinalWithSave(operation.OperationInstance, order, cvvOperation);
        List<string> messages = new List<string>();
        // Each authorisation flag the terminal sets adds one instruction, and all of them are
        // shown together in a single popup.
        if (cvvOperation.CardServiceResponse?.Tender?[0].Authorisation?.RequestSignature == true)
          messages.Add(Language.GuestSignRequired);
        if (cvvOperation.CardServiceResponse?.Tender?[0].Authorisation?.RequestIdentification == true)
          messages.Add(Language.GuestIdDocumentRequired);
        if (cvvOperation.CardServiceResponse?.Tender?[0].Authorisation?.RequestMerchantSignature == true)
          messages.Add(Language.MerchantSignRequired);
        if (messages.Count > 0)
          viewManager.ShowOkPopup(CcvPaymentProcessor.PaymentSystemName, string.Join("\n\n", messages));
        // ReturnPayment and EmergencyCancelPayment read this response back to build their refund
        // or reversal.
        context.SetRollbackData(cvvOperation.CardServiceResponse);
        PluginContext.Log.Debug("Pay :: (SetInfoForReports) - " + (cvvOperation?.EJournal?.CardInfo?.CardNumber ?? string.Empty) + " / " + (cvvOperation?.EJournal?.CardInfo?.CardLabelName ?? string.Empty));
        context.SetInfoForReports(cvvOperation?.EJournal?.CardInfo?.CardNumber ?? string.Empty, cvvOperation?.EJournal?.CardInfo?.CardLabelName ?? string.Empty);
        // Runs last, so a payment that FinalWithSave rejected by throwing gets no tip donation.
        this.ProcessTips(cvvOperation, order, tipping, operationService, context);
        PluginContext.Log.Debug(string.Format("====================================[ Operation {0} finished ]===============================================", requestType));
      });
    }

    /// <summary>
    /// Always stores the card number and label in the context's custom data. Only with tipping
    /// enabled and a positive tip does it look for a donation type that is compatible with the
    /// order and accepts this plugin's external payment type, and then add the tip as a donation
    /// paid by that type. Failed lookups are only logged.
    /// </summary>
    private void ProcessTips(
      CcvPaymentClass cvvOperation,
      IOrder order,
      PaymentAdditionalData tipping,
      IOperationService operationService,
      IPaymentDataContext context)
    {
      tipping.CardNumber = cvvOperation?.EJournal?.CardInfo?.CardNumber ?? string.Empty;
      tipping.CardType = cvvOperation?.EJournal?.CardInfo?.CardLabelName ?? string.Empty;
      context.SetCustomData(PluginHelpers.TrySerialize(tipping));
      if (!Settings.Default.EnableTipping)
        return;
      PluginContext.Log.Debug("Pay.ProcessTips :: Trying to add tips");
      if (!(tipping.TipAmount > 0M))
        return;
      PluginContext.Log.Debug(string.Format("Pay.ProcessTips :: Tips amount {0}", tipping.TipAmount));
      IDonationType donationType = operationService.GetDonationTypesCompatibleWith(order).FirstOrDefault(dt => dt.PaymentTypes.Any(x => x.Kind == PaymentTypeKind.External && x.Id == PaymentType.Id));
      if (donationType != null)
      {
        PluginContext.Log.Debug(string.Format("Pay.ProcessTips :: donationType is {0} - {1}", donationType.Name, donationType.Id));
        IPaymentType paymentType = donationType.PaymentTypes.FirstOrDefault(x => x.Kind == PaymentTypeKind.External && x.Id == PaymentType.Id);
        if (paymentType != null)
        {
          PluginContext.Log.Debug(string.Format("Pay.ProcessTips :: paymentType is {0} - {1}", paymentType.Name, paymentType.Id));
          PluginContext.Log.Debug("Pay.ProcessTips :: Donation adding started");
          // SilentPay is set before serializing, so the donation receives a copy with SilentPay
          // true and the card details. These are the exact fields that CanPaySilently and
          // PaySilently read.
          tipping.SilentPay = true;
          operationService.AddDonation(PluginHelpers.GetCredentials(operationService), order, donationType, paymentType, new ExternalPaymentItemAdditionalData()
          {
            CustomData = PluginHelpers.TrySerialize(tipping)
          }, false, tipping.TipAmount);
          PluginContext.Log.Debug("Pay.ProcessTips :: Donation adding finished");
        }
        else
          PluginContext.Log.Debug("Pay.ProcessTips :: Selected donationType does'nt contain suitable paymentType");
      }
      else
        PluginContext.Log.Debug("Pay.ProcessTips :: Suitable donationType wasn't found");
    }

    /// <summary>
    /// Sends nothing to the terminal and only passes the stored card number and type to
    /// SetInfoForReports. Missing data and any other exception are logged and swallowed.
    /// </summary>
    public void PaySilently(
      decimal sum,
      IOrder order,
      IPaymentItem paymentItem,
      Guid transactionId,
      IPointOfSale pointOfSale,
      IUser cashier,
      IReceiptPrinter printer,
      IPaymentDataContext context)
    {
      PluginContext.Log.Debug("PaySilently :: started.");
      try
      {
        PaymentAdditionalData serializeObject = PluginHelpers.TryDeserialize<PaymentAdditionalData>(context.GetCustomData());
        if (serializeObject == null)
          throw new Exception("PaymentAdditionalData doesn't exist.");
        PluginContext.Log.Debug(serializeObject);
        PluginContext.Log.Debug("PaySilently :: (SetInfoForReports) - (" + serializeObject?.CardNumber + " / " + serializeObject?.CardType + ")");
        context.SetInfoForReports(serializeObject?.CardNumber, serializeObject?.CardType);
        PluginContext.Log.Debug("PaySilently :: finished.");
      }
      catch (Exception ex)
      {
        PluginContext.Log.Error("PaySilently :: " + ex.Message, ex);
      }
    }

    /// <summary>
    /// Refunds using the card response that Pay saved as rollback data. It shares the recover,
    /// window and finalize path with Pay, but passes the saved response and an amount of 0 to the
    /// dialog.
    /// </summary>
    public void ReturnPayment(
      decimal sum,
      Guid? orderId,
      Guid paymentTypeId,
      Guid transactionId,
      IPointOfSale pointOfSale,
      IUser cashier,
      IReceiptPrinter printer,
      IViewManager viewManager,
      IPaymentDataContext context)
    {
      Extensions.WatchTimer(() =>
      {
        CardServiceResponse refundResponse = context.GetRollbackData<CardServiceResponse>();
        if (refundResponse == null)
          throw new PaymentActionFailedException(Language.OperationNotFoundInLocalDb);
        EnumRequestType requestType = EnumRequestType.PaymentRefund;
        // A transaction whose approval code is found in the current session is reversed instead of
        // refunded; otherwise a refund is sent.
        if (PluginHelpers.CcvContext.FindAuthCodeInCurrentSession(refundResponse.Tender[0].Authorisation.ApprovalCode))
          requestType = EnumRequestType.PaymentReversal;
        PluginContext.Log.Debug(string.Format("====================================[ Operation {0} started ]===============================================", requestType));
        // orderId must have a value here as well, or .Value throws.
        IOrder order = PluginContext.Operations.TryGetOrderById(orderId.Value);
        CcvPaymentClass cvvOperation = null;
        ((string RequestId, CcvOrder OperationInstance) operation, bool paymentSkipped) check = this.CheckOperation(requestType, order, paymentTypeId, transactionId, viewManager, context, true);
        (string RequestId, CcvOrder OperationInstance) operation = check.operation;
        if (check.paymentSkipped)
          return;
        CancellationTokenSource source = new CancellationTokenSource();
        CcvWindow paymentWindow = null;
        PluginContext.Log.Debug("ReturnPayment :: external screen started");
        Task windowTask = new Task(() => Application.Current.Dispatcher.Invoke(() =>
        {
          try
          {
            // The dialog receives the saved response so it can address the original transaction
            // with the chosen request type.
            paymentWindow = new CcvWindow(requestType, operation.RequestId, order, refundResponse, false, null, 0M, false);
            paymentWindow.ShowDialog();
            source.Cancel();
          }
          catch (Exception ex)
          {
            PluginContext.Log.Info(ex.ToString());
          }
        }));
        windowTask.Start();
        windowTask.Wait();
        PluginContext.Log.Debug("ReturnPayment :: external screen finished");
        cvvOperation = paymentWindow?.CvvPaymentClass ?? new CcvPaymentClass();
        this.FinalWithSave(operation.OperationInstance, order, cvvOperation);
        PluginContext.Log.Debug(string.Format("====================================[ Operation {0} finished ]===============================================", requestType));
      });
    }

    /// <summary>
    /// Returns without an order are refused with Language.OperationNotSupported.
    /// </summary>
    public void ReturnPaymentWithoutOrder(
      decimal sum,
      Guid? orderId,
      Guid paymentTypeId,
      IPointOfSale pointOfSale,
      IUser cashier,
      IReceiptPrinter printer,
      IViewManager viewManager)
    {
      throw new NotSupportedException(Language.OperationNotSupported);
    }
  }
}
