/*
 * Holds the outcome of one pinpad exchange: an error flag and message, the card-service or service
 * response, and the printer, journal and e-journal output captured from device notifications.
 * CcvWindow creates one instance in its constructor and writes into it while its request runs. A
 * caller reads it after the window closes. The constructor starts with no error, an empty message
 * and every output null, so a null field means that output never arrived.
 */
using Brarovo.Front.Api.CcvPaymentPlugin.CcvWorker.Xsd;

namespace Brarovo.Front.Api.CcvPaymentPlugin
{
    #region

    using System;
    using System.Xml.Linq;

    #endregion

    #region

    using Brarovo.Front.Api.CcvPaymentPlugin.Properties;

    #endregion

    public class CcvPaymentClass
    {
        public CcvPaymentClass()
        {
            this.ErrorExist = false;
            this.ErrorMessage = string.Empty;
            this.CardServiceResponse = null;
            this.ServiceResponse = null;
            this.EJournal = null;
            this.Printer1 = null;
            this.Printer2 = null;
            this.Journal1 = null;
            this.Journal2 = null;
        }

        /// <summary>
        /// The constructor does not set this, so it stays Guid.Empty until a caller assigns it.
        /// </summary>
        public Guid TransactionId { get; set; }

        public bool ErrorExist { get; set; }

        public string ErrorMessage { get; set; }

        public CardServiceResponse CardServiceResponse { get; set; }

        public ServiceResponse ServiceResponse { get; set; }

        // ReSharper disable InconsistentNaming
        public XElement Printer1 { get; set; }

        /// <summary>
        /// CcvWindow stores the first printer output in Printer1 and each later one here, so this
        /// field holds the most recent one after the first.
        /// </summary>
        public XElement Printer2 { get; set; }

        public XElement Journal1 { get; set; }

        public XElement Journal2 { get; set; }
        // ReSharper restore InconsistentNaming
        public DeviceRequestOutputEJournal EJournal { get; set; }

        /// <summary>
        /// Жертвователь сдачи
        /// </summary>
        public int IsDonation { get; set; }

        /// <summary>
        /// Внесенная сумма наличкой
        /// </summary>
        public decimal Sum { get; set; }
    }
}
