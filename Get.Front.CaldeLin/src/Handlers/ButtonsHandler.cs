using System;
using System.Reactive.Disposables;
using Get.Front.CaldeLin.Helpers;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;

namespace Get.Front.CaldeLin.Handlers
{
    /// <summary>
    /// Puts the plugin's actions on the order edit screen and in the plugins menu; disposing it
    /// removes every button.
    /// </summary>
    internal class ButtonsHandler : IDisposable
    {
        private readonly CompositeDisposable _buttons;

        internal ButtonsHandler()
        {
            _buttons = new CompositeDisposable
            {
                PluginContext.Operations.AddButtonToOrderEditScreen("CaldeLin: Добавить гостя", AddClient),
                PluginContext.Operations.AddButtonToOrderEditScreen("CaldeLin: Баланс гостя", DialogHandler.CalculateAndShowBalance),
                PluginContext.Operations.AddButtonToOrderEditScreen("CaldeLin: Отвязать гостя", OrderHandler.RemoveClient),
                PluginContext.Operations.AddButtonToPluginsMenu("CaldeLin: Отправить неотправленные заказы", _ => CaldeLinHelper.TrySendAllNotSendedOrders())
            };
        }

        /// <summary>
        /// The card dialog reports its own failures, so the guest is attached only when a client was
        /// found.
        /// </summary>
        private static void AddClient((IOrder order, IOperationService os, IViewManager vm) tuple)
        {
            if (DialogHandler.SearchClientDialog(tuple, out var quasanixClient))
                OrderHandler.TryAddClient(tuple.order, quasanixClient, tuple.os);
        }

        public void Dispose()
        {
            _buttons.Dispose();
        }
    }
}
