/*
 * Starts the waiter web server on the configured port with WaiterApi's four handlers and owns it
 * until Dispose, which the plugin's Subs triggers.
 */
using System;
using Get.Component.WebServerComponent.WaiterModel;
using Get.Component.WebServerComponent.WaiterModel.DTOs;
using Get.Front.CaldeLin.Extensions;
using Get.Front.CaldeLin.Waiter;
using Nancy;
using Resto.Front.Api;
using Get.Front.CaldeLin.Helpers;

namespace Get.Front.CaldeLin.Waiter.WebServer
{
    internal class LoyaltyWebServerClient : IDisposable
    {
        /// <summary>
        /// Stays null if the server fails to start, so Dispose checks for null.
        /// </summary>
        private WaiterWebServer _waiterWebServer;

        internal LoyaltyWebServerClient()
        {
            try
            {
                _waiterWebServer = new WaiterWebServer(PluginSettingsHelper.WaiterPort, "CaldeLin", WaiterApi.Checkin, WaiterApi.CheckOut, WaiterApi.GetLoyalty, WaiterApi.GetPaymentLimits);
                PluginContext.Log.Info($"Loyalty WebServer started successfully, listener port: {PluginSettingsHelper.WaiterPort}");
            }
            catch (Exception ex)
            {
                // Startup errors are shown and logged but not rethrown, so the plugin still adds
                // this object to Subs.
                PluginContext.Operations.AddErrorMessage("Ошибка при попытке запустить Loyalty WebServer. Перезапустите iikoFront.", "Get.Front.CaldeLin");
                PluginContext.Log.Error("Error when trying to start Loyalty WebServer.", ex);
            }
        }

        public void Dispose()
        {
            try
            {
                _waiterWebServer?.Dispose();
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex);
            }
        }
    }
}
