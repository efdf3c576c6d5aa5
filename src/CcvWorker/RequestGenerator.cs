/*
 * Builds request objects for CCV: ServiceRequestGen produces the reconciliation service request,
 * and CardServiceRequestGen sends each card request type to its own private builder. Every builder
 * stamps the workstation id and language code from Settings.Default, a POS timestamp from
 * GeneratorHelpers.GeneratePOSTimeStamp and the shift number from GeneratorHelpers.SessionNumber
 * at the moment of the call, and marks the printer statuses it sets as available. Payment, refund
 * and reversal take their currency from settings and their amount from the caller's sum, the
 * order's payment item or an earlier response's first tender. No state is kept between calls, and
 * unsupported types yield null.
 */
namespace Brarovo.Front.Api.CcvPaymentPlugin.CcvWorker
{
    using System;
    using System.Linq;
    using Properties;
    using Brarovo.Front.Api.Data.Orders;
    using Xsd;
    using Settings = Properties.Settings;

    /// <summary>
    /// Класс, который создает запросы к ССV
    /// </summary>
    internal static class RequestGenerator
    {
        /// <summary>
        /// Генерация объекта сервисного запроса.
        /// </summary>
        /// <param name="enumRequestType">Тип запроса.</param>
        /// <param name="RequestId"></param>
        /// <returns>Объект запроса.</returns>
        public static ServiceRequest ServiceRequestGen(
            EnumRequestType enumRequestType,
            string RequestId)
        {
            // Only Reconciliation is supported; every other request type returns null, so callers
            // must check the result.
            ServiceRequest request = null;

            // The reconciliation request also carries DateOfShift, formatted from the local
            // DateTime.Now with no time zone.
            if (enumRequestType == EnumRequestType.Reconciliation)
                request = Reconciliation(RequestId);

            return request;
        }

        /// <summary>
        /// Создает запрос к карточному сервису.
        /// </summary>
        /// <param name="enumRequestType">Тип запроса</param>
        /// <param name="RequestId"></param>
        /// <param name="order"></param>
        /// <param name="CardServiceResponse"></param>
        /// <param name="sum">Сумма платежа</param>
        /// <param name="paymentItemId"></param>
        /// <param name="isDonation">Является ли пожертвованием</param>
        /// <returns>Объект запроса</returns>
        public static CardServiceRequest CardServiceRequestGen(
            EnumRequestType enumRequestType,
            string RequestId,
            IOrder order = null,
            CardServiceResponse CardServiceResponse = null,
            Guid? paymentItemId = null,
            decimal sum = 0,
            bool isDonation = false)
        {
            // Request types without a case leave this null, and it is returned as is.
            CardServiceRequest request = null;

            switch (enumRequestType)
            {
                case EnumRequestType.CardPayment:
                    // CardPayment needs a non-null order and paymentItemId: paymentItemId.Value
                    // throws InvalidOperationException when the id is missing, and the order is
                    // reloaded by its Id.
                    request = CardPayment(order, paymentItemId.Value, RequestId, sum, isDonation);
                    break;
                // TicketReprint, like AbortRequest and RepeatLastMessage, sets
                // RequestTransactionInformation and carries no amount.
                case EnumRequestType.TicketReprint:
                    request = TicketReprint(RequestId);
                    break;
                // AbortRequest sets the journal printer and printer statuses but leaves
                // EJournalStatus unset, and it uses the caller's RequestId.
                case EnumRequestType.AbortRequest:
                    request = AbortRequest(RequestId);
                    break;
                // Refund and reversal copy the amount from the first Tender of the earlier
                // CardServiceResponse, so that response must be non-null with at least one tender.
                case EnumRequestType.PaymentRefund:
                    request = PaymentRefund(CardServiceResponse, RequestId);
                    break;
                case EnumRequestType.PaymentReversal:
                    request = PaymentReversal(CardServiceResponse, RequestId);
                    break;

                // RepeatLastMessage ignores the RequestId argument and generates a fresh id with
                // GeneratorHelpers.GenerateUniqId.
                case EnumRequestType.RepeatLastMessage:
                    request = RepeatLastMessage();
                    break;
            }
                 

            return request;
        }
                   

        /// <summary>
        /// Подготовка запроса для сверки итогов банка и iiko.
        /// </summary>
        /// <returns>Готовый запрос</returns>
        private static ServiceRequest Reconciliation(string RequestId) => new ServiceRequest
        {
            WorkstationID = Settings.Default.WorkstationID,
            RequestID = RequestId,
            //Тип запроса
            RequestType = EnumRequestType.Reconciliation,
            //Данные устройства
            POSdata = new ServiceRequestPOSdata
            {
                //Костыль, для работы со сверкой.
                EJournalStatus = EnumPrinterStatus.Available,
                JournalPrinterStatus = EnumPrinterStatus.Available,
                PrinterStatus = EnumPrinterStatus.Available,
                LanguageCode = Settings.Default.LanguageCode,
                //Генерация времени из DateTime.Now
                POSTimeStamp = GeneratorHelpers.GeneratePOSTimeStamp(),
                ShiftNumber = $"{GeneratorHelpers.SessionNumber()}",
                DateOfShift = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss")
                
            }
        };


        /// <summary>
        /// Differs from PaymentRefund only in its RequestType and in the ApprovalCode taken from
        /// Tender[0].Authorisation, which must be present; both use the currency from settings and
        /// the tender's amount value.
        /// </summary>
        private static CardServiceRequest PaymentReversal(
            CardServiceResponse cardServiceResponse,
            string RequestId) => new CardServiceRequest
            {
                WorkstationID = Settings.Default.WorkstationID,
                RequestID = RequestId,
                RequestType = EnumRequestType.PaymentReversal,
                POSdata = new CardServiceRequestPOSdata()
                {
                    LanguageCode = Settings.Default.LanguageCode,
                    EJournalStatus = EnumPrinterStatus.Available,
                    JournalPrinterStatus = EnumPrinterStatus.Available,
                    PrinterStatus = EnumPrinterStatus.Available,
                    ApprovalCode = cardServiceResponse.Tender[0].Authorisation.ApprovalCode,
                    POSTimeStamp = GeneratorHelpers.GeneratePOSTimeStamp(),
                    ShiftNumber = $"{GeneratorHelpers.SessionNumber()}",

                },
                TotalAmount = new CardServiceRequestTotalAmount
                {
                    Currency = Settings.Default.Currency,
                    Value = cardServiceResponse.Tender[0].TotalAmount.Value
                }
            };


        /// <summary>
        /// Проведение возврата.
        /// </summary>
        /// <param name="cardServiceResponse">Ответ от карточного сервиса.</param>
        /// <param name="RequestId"></param>
        /// <returns>Готовый запрос.</returns>
        private static CardServiceRequest PaymentRefund(
            CardServiceResponse cardServiceResponse,
            string RequestId) => new CardServiceRequest
            {
                WorkstationID = Settings.Default.WorkstationID,
                RequestID = RequestId,
                RequestType = EnumRequestType.PaymentRefund,
                POSdata = new CardServiceRequestPOSdata()
                {
                    LanguageCode = Settings.Default.LanguageCode,
                    EJournalStatus = EnumPrinterStatus.Available,
                    JournalPrinterStatus = EnumPrinterStatus.Available,
                    PrinterStatus = EnumPrinterStatus.Available,
                    POSTimeStamp = GeneratorHelpers.GeneratePOSTimeStamp(),
                    ShiftNumber = $"{GeneratorHelpers.SessionNumber()}"
                },
                TotalAmount = new CardServiceRequestTotalAmount
                {
                    Currency = Settings.Default.Currency,
                    Value = cardServiceResponse.Tender[0].TotalAmount.Value
                }
            };

        /// <summary>
        /// Повтор последнего сообщения.
        /// </summary>
        /// <returns>Готовый запрос.</returns>
        private static CardServiceRequest RepeatLastMessage() => new CardServiceRequest
        {
            WorkstationID = Settings.Default.WorkstationID,
            RequestID = GeneratorHelpers.GenerateUniqId(),
            RequestType = EnumRequestType.RepeatLastMessage,
            POSdata = new CardServiceRequestPOSdata()
            {
                RequestTransactionInformation = true,
                LanguageCode = Settings.Default.LanguageCode,
                EJournalStatus = EnumPrinterStatus.Available,
                JournalPrinterStatus = EnumPrinterStatus.Available,
                PrinterStatus = EnumPrinterStatus.Available,
                POSTimeStamp = GeneratorHelpers.GeneratePOSTimeStamp(),
                ShiftNumber = $"{GeneratorHelpers.SessionNumber()}"
            }
        };
       
        /// <summary>
        /// Проведение платежа. Пфп.
        /// </summary>    
        private static CardServiceRequest CardPayment(IOrder order, Guid paymentItemId,
            string RequestId, decimal sum, bool isDonation)
        {

            // Payments below are read from the order returned by
            // PluginContext.Operations.GetOrderById; the order passed in contributes only its Id,
            // so it must not be null.
            order = PluginContext.Operations.GetOrderById(order.Id);


            //Объект запроса
            var request = new CardServiceRequest
            {
                WorkstationID = Settings.Default.WorkstationID,
                RequestID = RequestId,
                RequestType = EnumRequestType.CardPayment, //Тип Запроса
                POSdata = new CardServiceRequestPOSdata
                {
                    LanguageCode = Settings.Default.LanguageCode,
                    EJournalStatus = EnumPrinterStatus.Available,
                    JournalPrinterStatus = EnumPrinterStatus.Available,
                    PrinterStatus = EnumPrinterStatus.Available,
                    POSTimeStamp = GeneratorHelpers.GeneratePOSTimeStamp(),
                    ShiftNumber = $"{GeneratorHelpers.SessionNumber()}"
                },
                TotalAmount = new CardServiceRequestTotalAmount
                {
                    Currency = Settings.Default.Currency
                }
            };



            // The caller's sum is the default amount; with the default arguments it is 0.
            decimal amount = sum;

            // Если донорский платеж, то перед отправкой получаем сумму донорского платежа из order'а.
            if (isDonation)
            {
                //Platiezh iz donorskih
                var paymentItem =
                    order.Payments.FirstOrDefault(pi => pi.Id == paymentItemId);

                // A donation whose payment item is missing from the order keeps the caller's sum,
                // and the case is only logged. Example: sum 0 with isDonation true and a matching
                // item whose Sum is 150 gives 150; with no matching item the amount stays 0.
                if (paymentItem == null)
                {
                    Extensions.Debug(PluginContext.Log,
                        $"Payment {paymentItemId} not found in order. Probably it's prepayment");
                }
                else
                {
                    amount = paymentItem.Sum;
                }
            }

            // Only the value is filled in here; the currency was already set from settings when
            // the request was built.
            request.TotalAmount.Value = amount;

            return request;
        }

        /// <summary>
        /// Окончить текущий запрос.
        /// </summary>
        /// <param name="RequestId"></param>
        /// <returns>Готовый запрос</returns>
        private static CardServiceRequest AbortRequest(string RequestId) => new CardServiceRequest()
        {
            WorkstationID = Settings.Default.WorkstationID,
            RequestType = EnumRequestType.AbortRequest,
            RequestID = RequestId,
            POSdata = new CardServiceRequestPOSdata
            {
                LanguageCode = Settings.Default.LanguageCode,
                POSTimeStamp = GeneratorHelpers.GeneratePOSTimeStamp(),
                RequestTransactionInformation = true,
                ShiftNumber = $"{GeneratorHelpers.SessionNumber()}", //Generate Seesion ID
                JournalPrinterStatus = EnumPrinterStatus.Available,
                PrinterStatus = EnumPrinterStatus.Available,
            }
        };

        /// <summary>
        /// Перепечатать последний запрос.
        /// </summary>
        /// <returns>Готовый запрос.</returns>
        private static CardServiceRequest TicketReprint(string RequestId) => new CardServiceRequest()
        {
            WorkstationID = Settings.Default.WorkstationID,
            RequestID = RequestId,
            RequestType = EnumRequestType.TicketReprint,
            POSdata = new CardServiceRequestPOSdata()
            {
                LanguageCode = Settings.Default.LanguageCode,
                RequestTransactionInformation = true,
                EJournalStatus = EnumPrinterStatus.Available,
                JournalPrinterStatus = EnumPrinterStatus.Available,
                PrinterStatus = EnumPrinterStatus.Available,
                POSTimeStamp = GeneratorHelpers.GeneratePOSTimeStamp(),
                ShiftNumber = $"{GeneratorHelpers.SessionNumber()}"
            }
        };


    }
}
