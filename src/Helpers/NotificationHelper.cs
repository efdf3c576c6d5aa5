/*
 * Publishes pinpad output for the cashier display, printer, journal printer and electronic journal
 * through plain delegate fields, and exposes each as an Rx stream. A publisher invokes a
 * *DelegatePublish field. Each *Changed property builds a new observable: subscribing adds a
 * handler to that field, and disposing the subscription removes it.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using Brarovo.Front.Api.CcvPaymentPlugin.Properties;
using Xsd = Brarovo.Front.Api.CcvPaymentPlugin.CcvWorker.Xsd;

namespace Brarovo.Front.Api.CcvPaymentPlugin.Helpers
{
    public static class NotificationHelper
    {
        #region CashierDisplay

        public delegate void DeviceRequestOutputTextLineDelegate(List<Xsd.DeviceRequestOutputTextLine> list);
        /// <summary>
        /// The field stays null until a handler is added, so invoking it without a null check
        /// throws while nobody listens.
        /// </summary>
        public static DeviceRequestOutputTextLineDelegate CashierDisplayDelegatePublish;
        /// <summary>
        /// Each subscriber's handler gets its own copy of the published list, so reordering or
        /// removing entries affects neither the publisher nor other subscribers. The line objects
        /// inside are still shared.
        /// </summary>
        public static IObservable<List<Xsd.DeviceRequestOutputTextLine>> CashierDisplayChanged =>
            Observable.FromEvent<DeviceRequestOutputTextLineDelegate, List<Xsd.DeviceRequestOutputTextLine>>(
                h => s => h?.Invoke(new List<Xsd.DeviceRequestOutputTextLine>(s)),
                h => CashierDisplayDelegatePublish += h,
                h => CashierDisplayDelegatePublish -= h
            );

        #endregion

        #region Printer

        public static DeviceRequestOutputTextLineDelegate PrinterDelegatePublish;
        public static IObservable<List<Xsd.DeviceRequestOutputTextLine>> PrinterChanged =>
            Observable.FromEvent<DeviceRequestOutputTextLineDelegate, List<Xsd.DeviceRequestOutputTextLine>>(
                h => s => h?.Invoke(new List<Xsd.DeviceRequestOutputTextLine>(s)),
                h => PrinterDelegatePublish += h,
                h => PrinterDelegatePublish -= h
            );

        #endregion

        #region JournalPrinter

        public static DeviceRequestOutputTextLineDelegate JournalPrinterDelegatePublish;
        public static IObservable<List<Xsd.DeviceRequestOutputTextLine>> JournalPrinterChanged =>
            Observable.FromEvent<DeviceRequestOutputTextLineDelegate, List<Xsd.DeviceRequestOutputTextLine>>(
                h => s => h?.Invoke(new List<Xsd.DeviceRequestOutputTextLine>(s)),
                h => JournalPrinterDelegatePublish += h,
                h => JournalPrinterDelegatePublish -= h
            );

        #endregion

        #region EJournal

        public delegate void EJournalDelegate(Xsd.DeviceRequestOutputEJournal eJournal);
        public static EJournalDelegate EJournalDelegatePublish;
        /// <summary>
        /// Unlike the list streams, the EJournal object reaches subscribers as is, with no copy
        /// made.
        /// </summary>
        public static IObservable<Xsd.DeviceRequestOutputEJournal> EJournalChanged =>
            Observable.FromEvent<EJournalDelegate, Xsd.DeviceRequestOutputEJournal>(
                h => s => h?.Invoke(s),
                h => EJournalDelegatePublish += h,
                h => EJournalDelegatePublish -= h
            );

        #endregion
    }
}
