/*
 * Turns terminal text lines into printer markup and sends the markup to a host printer chosen by
 * the PrinterIiko setting. ConvertToXElement builds a "doc" element whose children are named after
 * the font size, and PrintData wraps that markup in a Document. PrintData then prints it on the
 * printer picked by GetPrinter. A null or empty line list gives null markup, which callers have to
 * handle.
 */
using Brarovo.Front.Api.UI;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Brarovo.Front.Api.CcvPaymentPlugin.CcvWorker.Xsd;
using Brarovo.Front.Api.Data.Print;
using st = Brarovo.Front.Api.CcvPaymentPlugin.Properties.Settings;

namespace Brarovo.Front.Api.CcvPaymentPlugin
{
    internal static class PrinterHelpers
    {
        public static XElement ConvertToXElement(this List<DeviceRequestOutputTextLine> list)
        {
            XElement result = null;

            // A null or empty list leaves result null, with no empty "doc" element created.
            if (list != null && list.Any())
            {
                XElement elm = null;
                var fontSize = "f0";
                result = new XElement("doc");

                foreach (var element in list)
                {
                    // In effect a line gets "f1" when its height or its width is specified as
                    // double, e.g. double height with normal width gives "f1"; every other line
                    // gets "f0".
                    if ((element.HeightSpecified && element.Height == EnumFontSize.Double)
                        || (element.HeightSpecified && element.WidthSpecified && element.Height == EnumFontSize.Double && element.Width == EnumFontSize.Double))
                        fontSize = "f1";
                    else if (element.WidthSpecified && element.Width == EnumFontSize.Double)
                        fontSize = "f1";
                    else
                        fontSize = "f0";

                    object xvalue = null;
                    // A line with no text becomes an empty "np" child, so it still takes up a line
                    // in the output.
                    if (element.Value == null)
                        xvalue = new XElement("np");
                    else
                        xvalue = element.Value;

                    elm = new XElement(fontSize, xvalue);
                    result.Add(elm);
                }

            }

            return result;
        }

        /// <summary>
        /// Возвращает принтер, на который нужно выводить результаты
        /// </summary>
        private static IPrinterRef GetPrinter()
        {
            PluginContext.Log.Debug($"PrinterIiko : {st.Default.PrinterIiko}.");
            IPrinterRef irp;
            // Settings 0 and -1 choose the receipt cheque printer, 1 the bill printer, and any
            // other value the report printer.
            if (st.Default.PrinterIiko == 0 || st.Default.PrinterIiko == -1) irp = PluginContext.Operations.TryGetReceiptChequePrinter(true);
            else if (st.Default.PrinterIiko == 1) irp = PluginContext.Operations.TryGetBillPrinter(null, false);
            else
            {
                irp = PluginContext.Operations.GetReportPrinter();
            }

            return irp;
        }

        /// <summary>
        /// Печать документа на принтер указанный в настройках плагина
        /// </summary>
        internal static void PrintData(XElement text)
        {
            PluginContext.Log.Debug($"PrintData started.");
            var printer = GetPrinter();

            // The Try lookups can return null, and then an error is logged and nothing is printed.
            if (printer != null)
            {
                PluginContext.Log.Debug($"PrintData prepare XML.");
                var document = new Document() { Markup = text };

                PluginContext.Log.Debug($"PrintData print XML.");
                PluginContext.Operations.Print(printer, document, false);
                PluginContext.Log.Debug($"PrintData printed XML.");

                // With setting -1 the call blocks the thread for 2.5 seconds after printing.
                if (st.Default.PrinterIiko == -1) System.Threading.Thread.Sleep(2500);
            }
            else
            { PluginContext.Log.Error("Printer not configured."); }
        }
    }
}
