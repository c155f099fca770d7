/*
 * Reads plugin settings from ConfigHandler.ConfigManager, using each property's own name as the
 * parameter key. Some values are checked when read: a PIN with non-digits falls back to the
 * default, and a timeout below 30 seconds is raised to 30, with a message shown to the user.
 * CheckModifiedParams goes through the shared static ModifiedParameters list. It warns that
 * web-server settings need a restart, re-authenticates the Front credentials when the PIN changes,
 * and replaces the ApiClient in CaldeLinPlugin.Subs and reauthorizes when connection settings
 * change. It then clears the list. TryGetPayment resolves the single enabled payment type for a
 * payment processor and checks its flags.
 */
using Get.Component.PluginConfigManager;
using Get.Component.PluginConfigManager.Events;
using Get.Front.CaldeLin.Api;
using Get.Front.CaldeLin.Extensions;
using Get.Front.CaldeLin.Handlers;
using Get.Front.CaldeLin.Processors;
using Resto.Front.Api;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using System;
using System.Linq;

namespace Get.Front.CaldeLin.Helpers
{
    internal class PluginSettingsHelper
    {
        internal static string Pin
        {
            get
            {
                // Because the key comes from nameof, renaming this property also changes the
                // setting that is looked up.
                var parameter = ConfigHandler.ConfigManager.GetParameter<string>(nameof(Pin));

                // Any character that is not a digit switches to ConfigHandler.Pin; Enumerable.All
                // returns true for an empty string, so an empty value is returned as it is.
                if (!parameter.Value.All(char.IsDigit))
                {
                    PluginContext.Operations.AddErrorMessage("Некорректный формат пин-кода. Будет указан пин-код по умолчанию. Исправьте пин-код в настройках плагина.", "Get.Front.CaldeLin");
                    return ConfigHandler.Pin.Value;
                }

                return parameter.Value;
            }
        }

        /// <summary>
        /// Option list for boolean settings, built from bool.ToString(), so the texts are "True"
        /// and "False".
        /// </summary>
        internal static System.Collections.Generic.List<ConfigOption> DefalutlChooserForBoolean => [
            new ConfigOption(true.ToString(), "0"),
            new ConfigOption(false.ToString(), "1"),
        ];

        internal static string ClientSecret => ConfigHandler.ConfigManager.GetParameter<string>(nameof(ClientSecret)).Value;

        internal static string BaseUrl => ConfigHandler.ConfigManager.GetParameter<string>(nameof(BaseUrl)).Value;

        /// <summary>
        /// Request timeout in seconds.
        /// </summary>
        internal static int RequestTimeoutPerSec
        {
            get
            {
                var parameter = ConfigHandler.ConfigManager.GetParameter<int>(nameof(RequestTimeoutPerSec));

                // The warning is shown on every read of a value under 30; for example, 10 is
                // returned as 30, while 45 is returned unchanged.
                if (parameter.Value < 30)
                {
                    PluginContext.Operations.AddWarningMessage("Некорректное значение для 'RequestTimeoutPerSec'. Минимальное значение - 30 секунд. Исправьте настройки конфигурации. Будет использовано минимальное значение.", "Get.Front.CaldeLin");
                }

                return parameter.Value < 30 ? 30 : parameter.Value;
            }
        }

        /// <summary>
        /// 'Loyalty WebServer' config parameter.
        /// </summary>
        public static int WaiterPort => ConfigHandler.ConfigManager.GetParameter<int>(nameof(WaiterPort)).Value;

        internal static bool FullLog
        {
            get
            {
                var parameter = ConfigHandler.ConfigManager.GetParameter<ConfigOption>(nameof(FullLog));

                // A missing parameter reads as false; otherwise the option's Value text must parse
                // as a boolean, or bool.Parse throws a FormatException.
                return parameter != null
                    && bool.Parse(parameter.Value.ToString());
            }
        }

        internal static bool IsMainTerminal
        {
            get
            {
                var parameter = ConfigHandler.ConfigManager.GetParameter<ConfigOption>(nameof(IsMainTerminal));

                return parameter != null
                    && bool.Parse(parameter.Value.ToString());
            }
        }

        /// <summary>
        /// List of modified settings.
        /// </summary>
        internal static System.Collections.Generic.List<ModifiedParameter> ModifiedParameters { get; set; } =
            new System.Collections.Generic.List<ModifiedParameter>();

        /// <summary>
        /// Applies modified settings and warns when a restart is required.
        /// </summary>
        internal static void CheckModifiedParams()
        {
            try
            {
                var toRearm = new System.Collections.Generic.List<ModifiedParameter>();

                foreach (var item in ModifiedParameters)
                {
                    // These settings are only reported to the user, never applied here; they take
                    // effect after the Front restarts.
                    if (item.Name.Equals(nameof(WaiterPort)) || item.Name.Equals(nameof(IsMainTerminal)))
                    {
                        PluginContext.Operations.AddWarningMessage("Чтобы измененные настройки Loyalty WebServer вступили в силу, перезагрузите iikoFront. А также не забудьте изменить настройки в WaiterServer.", "Get.Front.CaldeLin");
                    }

                    // A changed PIN is re-authenticated at once, writing straight into
                    // CaldeLinPlugin.Credentials; when this returns false, that field ends up
                    // null.
                    if (item.Name.Equals(nameof(Pin)) && !TryGetCredentials(out CaldeLinPlugin.Credentials))
                    {
                        PluginContext.Log.Error("Incorrect authorization data after updating data in configuration settings.");
                    }

                    // Connection settings are collected first, so the client is rebuilt only once
                    // however many of them changed.
                    if (item.Name.Equals(nameof(BaseUrl))
                     || item.Name.Equals(nameof(ClientSecret))
                     || item.Name.Equals(nameof(RequestTimeoutPerSec)))
                    {
                        toRearm.Add(item);
                    }
                }

                if (!toRearm.Any()) return;

                // First throws if no ApiClient is registered; the catch below logs it, and the
                // finally block still clears the list.
                var subscription = CaldeLinPlugin.Subs.OfType<ApiClient>()?.First();

                // The old client is disposed and removed before the replacement is added, so Subs
                // does not keep the disposed instance.
                subscription.Dispose();

                CaldeLinPlugin.Subs.Remove(subscription);
                CaldeLinPlugin.Subs.Add(new ApiClient());

                // Authorization is repeated with the new client; a failure is shown and logged but
                // not thrown.
                if (!QuasanixApi.TryAuthorize())
                {
                    PluginContext.Operations.AddErrorMessage("Ошибка авторизации в сервисе QUASANIX после обновления настроек конфигурации. Исправьте настройки либо обратитесь в техническую поддержку.", "Get.Front.CaldeLin");
                    PluginContext.Log.Error("Authorization error in external service after updating configuration settings.");
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex);
            }
            finally
            {
                // The list is cleared even after a failure, so a change that failed is not
                // processed again on the next call.
                ModifiedParameters.Clear();
            }
        }

        /// <summary>
        /// Get credentials for authorization in iiko.
        /// </summary>
        internal static bool TryGetCredentials(out ICredentials credentials)
        {
            try
            {
                // The Pin getter may already have substituted the default PIN.
                credentials = PluginContext.Operations.AuthenticateByPin(Pin);

                return credentials is not null;
            }
            catch (Exception)
            {
                // Any exception from authentication becomes a null credential, a user-facing
                // message and a false result.
                credentials = null;
                PluginContext.Operations.AddErrorMessage("Некорректный пин-код.  Исправьте настройки конфигурации либо обратитесь в техническую поддержку.", "Get.Front.CaldeLin");

                return false;
            }
        }

        internal static bool TryGetPayment(PaymentProcessor paymentProcessor, out IPaymentType paymentType)
        {
            paymentType = null;
            // A null result becomes an empty list and takes the missing-type branch; only enabled
            // types are counted.
            var filteredPayments = PluginContext.Operations.GetActivePaymentTypes(paymentProcessor.PaymentSystemKey)?.Where(p => p.IsEnabled)?.ToList() ?? [];

            if (filteredPayments.Count == 0)
            {
                PluginContext.Operations.AddErrorMessage("Отсутствует тип оплаты. Создайте тип оплаты.", "Get.Front.CaldeLin");
                PluginContext.Log.Error("Payment type missing. Create a payment type and try it out.");

                return false;
            }

            // Exactly one enabled type is required, because the plugin cannot choose between
            // several.
            if (filteredPayments.Count > 1)
            {
                PluginContext.Operations.AddErrorMessage("Найдено больше одного типа оплаты. Удалите лишние типы оплаты.", "Get.Front.CaldeLin");
                PluginContext.Log.Error("More than one payment type found. Remove unnecessary payment types and try again.");

                return false;
            }

            paymentType = filteredPayments.First();

            // The type must be visible, combinable and fiscalized as a discount; when it is
            // rejected, the out parameter still holds the type found.
            if (paymentType.IsHidden || !paymentType.IsCombinable || !paymentType.FiscalizeAsDiscount)
            {
                PluginContext.Operations.AddErrorMessage("Тип оплаты настроен некорректно. Настройте корректный тип оплаты.", "Get.Front.CaldeLin");
                PluginContext.Log.Error("Payment type is configured incorrectly. Set up the correct payment type and try again.");

                return false;
            }

            return paymentType is not null;
        }
    }
}
