/*
 * Starts and stops the plugin: the constructor hooks configuration events, registers the payment
 * processor, subscribes order handlers to payment-screen, cash-register split, closed-order and
 * deleted-order notifications, and collects these registrations with the button and API helpers in
 * Subs. It then resolves settings, authorizes with the external service and, if that succeeds,
 * tries to resend pending orders. The static fields are internal so other classes in the assembly
 * can read the state set here. Dispose releases Subs and detaches every handler the constructor
 * attached outside it.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Security;
using Get.Front.CaldeLin.Api;
using Get.Front.CaldeLin.Exceptions;
using Get.Front.CaldeLin.Extensions;
using Get.Front.CaldeLin.Handlers;
using Get.Front.CaldeLin.Helpers;
using Get.Front.CaldeLin.Processors;
using Get.Front.CaldeLin.Properties;
using Get.Front.CaldeLin.Waiter.WebServer;
using Get.Component.PluginConfigManager;

namespace Get.Front.CaldeLin
{
    [PluginLicenseModuleId(21016318)]
    public class CaldeLinPlugin : IFrontPlugin
    {
        /// <summary>
        /// Stays null if the constructor fails before assigning it, which is why Dispose uses a
        /// null-conditional call.
        /// </summary>
        internal static CompositeDisposable Subs;     
        internal static ICredentials Credentials;
        /// <summary>
        /// Created once at type initialization, so the instance registered as the payment system is
        /// the same one passed to TryGetPayment.
        /// </summary>
        internal static readonly PaymentProcessor PaymentProcessor = new PaymentProcessor();
        internal static ICredentials AdminCredentials;
        internal static Resto.Front.Api.Data.Payments.IPaymentType PaymentType;

        public CaldeLinPlugin()
        {
            try
            {
                // Attached first so exceptions nobody catches after this point are logged and
                // shown on screen; Dispose removes it.
                AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;

                // Must run before the next two lines, which dereference ConfigManager.
                ConfigHandler.Initialize();
                ConfigHandler.ConfigManager.LogMessage += ConfigHandler.OnLogMessagePrint;
                ConfigHandler.ConfigManager.ConfigurationChanged += ConfigHandler.OnConfigurationChanged;

                // Everything added here is disposed together; the handlers registered outside this
                // collection are removed in Dispose.
                Subs = new CompositeDisposable
                {
                    PluginContext.Operations.RegisterPaymentSystem(PaymentProcessor),
                    PluginContext.Notifications.NavigatingToPaymentScreen.Subscribe(OrderHandler.CalculateAvailableBonuses),
                    PluginContext.Notifications.OrderSplittedByCashRegisters.Subscribe(OrderHandler.SplitedByCashRegisters),
                    PluginContext.Notifications.OrderChanged.Where(c => c.Entity.Status == Resto.Front.Api.Data.Orders.OrderStatus.Closed).Subscribe(OrderHandler.SendPayByOrder),
                    PluginContext.Notifications.OrderChanged.Where(e => e.Entity.Status == Resto.Front.Api.Data.Orders.OrderStatus.Deleted).Subscribe(OrderHandler.CancelAquireBeforeDeleteOrder),

                    new ButtonsHandler(),
                    new ApiClient()
                };

                // Only the main terminal hosts the waiter web server, so other terminals never
                // open the listening port.
                if (PluginSettingsHelper.IsMainTerminal)
                    Subs.Add(new LoyaltyWebServerClient());

                // A bad pin or payment type is only logged and startup continues, so readers of
                // Credentials and PaymentType must cope with a failed lookup.
                if (!PluginSettingsHelper.TryGetCredentials(out Credentials))
                    PluginContext.Log.Error("Incorrect pin code.");

                if (!PluginSettingsHelper.TryGetPayment(PaymentProcessor, out PaymentType))
                    PluginContext.Log.Error("Error getting payment type. Check that the configured payment type is correct and try again.");

                // A failure here jumps to the first catch, skipping admin authentication, the
                // start notice and the resend of pending orders, while the subscriptions above
                // stay active.
                if (!QuasanixApi.TryAuthorize())
                    throw new AuthorizeException("Failed to authorization in to the external QUASANIX service.");

                AdminCredentials = PluginContext.Operations.AuthenticateByPin("<ADMIN_PIN>");

                PluginContext.Operations.AddNotificationMessage("CaldeLin - плагин успешно запущен", "Get.Front.CaldeLin");

                CaldeLinHelper.TrySendAllNotSendedOrders();
            }
            catch (Exception ex) when (ex is AuthorizeException || ex is System.Net.Http.HttpRequestException)
            {
                // The plugin is not shut down on network or authorization errors, so it keeps
                // running without AdminCredentials set.
                PluginContext.Log.Error(ex);
                PluginContext.Operations.AddErrorMessage("Ошибка авторизации в сервисе QUASANIX. Проверьте наличие интернета на точке или обратитесь в техническую поддержку.", "Get.Front.CaldeLin");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex);
                PluginContext.Operations.AddErrorMessage("Ошибка запуска. Обратитесь в техническую поддержку.", "Get.Front.CaldeLin");
                // Any other startup error unloads the plugin after logging and showing a message.
                PluginContext.Shutdown(null);
            }
        }

        private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                // ExceptionObject need not be an Exception, so the cast can yield null, which is
                // passed on to the log.
                var ex = e.ExceptionObject as Exception;
                PluginContext.Log.Error(ex, "Unknow critical error.");
                PluginContext.Operations.AddErrorMessage("Произошла критическая ошибка в работе плагина. Перезагрузите iikoFront.", "Get.Front.CaldeLin");
            }
            catch (Exception ex)
            {
                // Failures while reporting are swallowed so nothing escapes this callback.
                PluginContext.Log.Error(ex);
            }
        }
        public void Dispose()
        {
            try
            {
                Subs?.Dispose();
                AppDomain.CurrentDomain.UnhandledException -= OnUnhandledException;
                // If ConfigHandler never produced a manager, there are no config handlers to
                // detach.
                if (ConfigHandler.ConfigManager is null) return;
                ConfigHandler.ConfigManager.LogMessage -= ConfigHandler.OnLogMessagePrint;
                ConfigHandler.ConfigManager.ConfigurationChanged -= ConfigHandler.OnConfigurationChanged;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex);
            }
        }
    }
}
