/*
 * Holds the plugin's shared order storage contexts, signs the plugin in to the host by pin, and
 * wraps JSON conversion with error logging. CcvContext and CcvBackup are static, so every caller
 * sees the same instances, which code inside the assembly has to assign before they are used. The
 * serialize and deserialize wrappers differ in their failure behaviour: one returns an empty
 * string, the other rethrows.
 */
using System;
using System.Security;
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.UI;
using st = Brarovo.Front.Api.CcvPaymentPlugin.Properties.Settings;


namespace Brarovo.Front.Api.CcvPaymentPlugin
{
    /// <summary>
    /// Вспомогательные методы плагина
    /// </summary>
    internal static class PluginHelpers
    {
        public static string VersionDB => "007";

        /// <summary>
        /// The front name is the payment system name declared by the payment processor.
        /// </summary>
        public static string FrontName => CcvPaymentProcessor.PaymentSystemName;

        public static OrdersStorage.CcvOrderContext CcvContext { get; internal set; }

        public static OrdersStorage.CcvOrderContextArchive CcvBackup { get; internal set; }

        /// <summary>
        /// Авторизует текущий запрос под аккаунтом плагина
        /// </summary>
        /// <exception cref="AuthenticationException">Thrown when pin-code is invalid</exception>
        public static ICredentials GetCredentials(this IOperationService operationService)
        {
            // The null check runs before any authentication attempt, so a missing service fails
            // with an argument error instead of a host error.
            if (operationService == null)
                throw new ArgumentNullException(nameof(operationService));

            try
            {
                return operationService.AuthenticateByPin("PLUGIN_PIN_CODE");
            }
            catch (Api.Exceptions.AuthenticationException)
            {
                // The failure is logged as a warning, then rethrown unchanged so callers still see
                // the original authentication exception.
                PluginContext.Log.Warn("Cannot authenticate. Check pin for plugin user.");
                throw;
            }
        }

        /// <summary>
        /// Преобразовывает класс в JSon-строку
        /// </summary>
        /// <param name="cls">класс</param>
        /// <returns>JSon строка</returns>
        public static string TrySerialize<TRequest>(this TRequest cls) where TRequest : class
        {
            // Starting from an empty string means a failed serialization returns "" instead of
            // null.
            var json = string.Empty;
            try
            {
                json = JsonConvert.SerializeObject(cls);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("TrySerialize :: " + ex.Message, ex);
            }

            return json;
        }

        /// <summary>
        /// Преобразовывает JSon-строку в класс
        /// </summary>
        /// <param name="jsonString">JSon строка</param>
        /// <returns>класс</returns>
        public static TResponse TryDeserialize<TResponse>(this string jsonString) where TResponse : class
        {
            TResponse cls = null;

            try
            {
                cls = JsonConvert.DeserializeObject<TResponse>(jsonString);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("TryDeserialize :: " + ex.Message, ex);
                // Despite the name, a failure is logged and then rethrown, so callers must handle
                // the exception themselves.
                throw;
            }

            return cls;
        }
    }
}
