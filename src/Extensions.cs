/*
 * Provides the plugin's shared extension helpers: UTF-8 conversion, debug logging, currency
 * rounding, XML (de)serialization and timing of delegates. Three Debug overloads write to the
 * supplied log only while the DebugMode setting is on, and the XML reader sends unknown content
 * through them. Both ToCurrency overloads read the decimal places from the host restaurant's
 * currency on every call. WatchTimer uses GetMethodName to turn a delegate's method name into a
 * readable label before logging the elapsed time.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Brarovo.Front.Api.CcvPaymentPlugin.Properties;

namespace Brarovo.Front.Api.CcvPaymentPlugin
{
    /// <summary>
    /// Дополнительные функции
    /// </summary>
    internal static class Extensions
    {
        #region Translating

        /// <summary>
        /// Перевод строки в массив байтов
        /// </summary>
        /// <param name="data">строка</param>
        /// <returns>массив байтов</returns>
        public static byte[] GetBytes(this string data)
        {
            // A null string yields a one-element array rather than an empty one.
            return (data == null) ? new byte[1] : Encoding.UTF8.GetBytes(data);
        }

        /// <summary>
        /// Записывает данные в лог
        /// </summary>
        public static void Debug(this ILog log, object data,
            [CallerMemberName] string className = "",
            [CallerLineNumber] long lineNumber = 0,
            [CallerFilePath] string filename = "")
        {
            if (!Settings.Default.DebugMode) return;

            // Ignoring reference loops lets object graphs with back-references be logged instead
            // of making serialization throw.
            var serializerSettings = new JsonSerializerSettings
            {
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore
            };

            var jsonStr = JsonConvert.SerializeObject(data, serializerSettings);
            // The caller member name, file name and line are filled in by the compiler attributes,
            // so callers pass only the data.
            log.Info($"(DEBUG) {className} (file:{Path.GetFileName(filename)} , line {lineNumber}) ::\n{jsonStr}");
        }

        /// <summary>
        /// Записывает данные в лог
        /// </summary>
        public static void Debug(this ILog log, string text)
        {
            if (Settings.Default.DebugMode)
                log.Info("(DEBUG) " + text);
        }

        /// <summary>
        /// Записывает данные в лог
        /// </summary>
        public static void Debug(this ILog log, string text, Exception ex)
        {
            if (Settings.Default.DebugMode)
                log.Error("(DEBUG) " + text, ex);
        }

        #endregion Translating

        #region Converting

        private static int GetDecimals()
        {
            // This is read from the host on each call, so it tracks the currency's current format
            // settings.
            return PluginContext.Operations.GetHostRestaurant().Currency.FormatInfo.NumberDecimalDigits;
        }

        /// <summary>
        /// Округляет значение согласно локальной валюте
        /// </summary>
        public static decimal ToCurrency(this decimal data)
        {
            // Banker's rounding: with 2 decimals, 2.345 becomes 2.34 and 2.355 becomes 2.36.
            return decimal.Round(data, GetDecimals(), MidpointRounding.ToEven);
        }

        /// <summary>
        /// Преобразование строк к формату денежных единиц
        /// </summary>
        /// <param name="str">строка</param>
        /// <returns>конечное число</returns>
        public static decimal ToCurrency(this string str)
        {
            // The string is taken as an amount in minor units, so the divisor is 10 to the power
            // of the currency's decimal places, e.g. 100 for 2.
            var decs = (decimal)Math.Pow(10, GetDecimals());

            decimal val;
            // The parse result is ignored; on failure val stays 0, so unparsable or null input
            // returns 0.
            decimal.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out val);
            // Example with 2 decimals: "1250" parses to 1250, and 1250 / 100 = 12.50.
            return decimal.Round(val / decs, GetDecimals(), MidpointRounding.ToEven);
        }

        #endregion Converting

        #region Xml --

        public static T FromXml<T>(this string value)
        {
            using (TextReader textReader = new StringReader(value))
            {
                var xs = new XmlSerializer(typeof(T));

                // Unknown attributes, nodes, elements and unreferenced objects are logged (visible
                // only in debug mode) and deserialization continues.
                xs.UnknownAttribute += (_, args) => {
                    var attr = args.Attr;
                    PluginContext.Log.Debug($"Unknown attribute {attr.Name}='{attr.Value}'");
                };

                xs.UnknownNode += (_, args) => {
                    PluginContext.Log.Debug("Unknown Node:" + args.Name + "\t" + args.Text);
                };

                xs.UnknownElement += (object s, XmlElementEventArgs args) => {
                    PluginContext.Log.Debug("Unknown Element:" + args.Element.Name + "\t" + args.Element.InnerXml);
                };

                xs.UnreferencedObject += (_, args) => {
                    PluginContext.Log.Debug("Unreferenced Object:" + args.UnreferencedId + "\t" + args.UnreferencedObject.ToString());
                };

                return (T) xs.Deserialize(textReader);
            }
        }

        public static string ToXml<T>(this T value)
        {
            // Null input produces an empty string rather than an element.
            if (value == null)
            {
                return string.Empty;
            }

            try
            {
                var xmlStr = new StringWriter();
                // The output has no XML declaration and is indented.
                var settings = new XmlWriterSettings { OmitXmlDeclaration = true, Encoding = Encoding.UTF8, Indent = true };
                var xmlSerializer = new XmlSerializer(typeof(T));

                using (var xmlWriter = XmlWriter.Create(xmlStr, settings)) 
                {
                    xmlSerializer.Serialize(xmlWriter, value);
                    var xml = xmlStr.ToString();
                    return xml;
                }
            }
            catch (Exception ex)
            {
                // Any serialization failure is rethrown as a general exception with the original
                // as its inner exception.
                throw new Exception("An error occurred", ex);
            }
        }

        #endregion Xml --

        #region Wather timer

        /// <summary>
        /// The non-greedy group captures the text inside the first pair of angle brackets.
        /// </summary>
        private static string Pattern => "<(.*?)>";

        public static string GetMethodName(this string funcName)
        {
            var funcMethodName = funcName;
            var matchRegex = Regex.Match(funcMethodName, Pattern);

            // For a name such as "<Load>b__0" this returns "Load"; names without angle brackets
            // are returned unchanged.
            if (matchRegex.Success)
                funcMethodName = matchRegex.Groups[1].Value;

            return funcMethodName;
        }

        public static T WatchTimer<T>(Func<T> func)
        {
            var funcMethodName = GetMethodName(func.GetMethodInfo().Name);
            var sw = new Stopwatch();
            sw.Start();

            // There is no try/finally, so if the delegate throws, no time is logged and the
            // exception propagates.
            var res = func.Invoke();

            sw.Stop();
            // Logged at Info level whatever the debug setting; the format shows only the minutes,
            // seconds and milliseconds parts of the elapsed time.
            PluginContext.Log.Info($"(TimerExecution) {funcMethodName} :: Execution time (mins) : {sw.Elapsed:m\\:ss\\.fff}");
            return res;
        }

        public static void WatchTimer(Action func)
        {
            var funcMethodName = GetMethodName(func.GetMethodInfo().Name);
            var sw = new Stopwatch();
            sw.Start();

            func.Invoke();

            sw.Stop();
            PluginContext.Log.Info($"(TimerExecution) {funcMethodName} :: Execution time (mins) : {sw.Elapsed:m\\:ss\\.fff}");
        }

        #endregion

    }
}
