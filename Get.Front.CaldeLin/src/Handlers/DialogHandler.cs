/*
 * Drives the cashier's flow for a Quasanix guest on an order. A card input dialog reads Track2,
 * the client is looked up by card and checked with a Calculate call, and the order's available
 * bonus balance is computed and shown as a terminal message. Both internal methods take the order,
 * operation service and view manager as one tuple and catch exceptions themselves. Failures become
 * error popups and log entries, so callers get a bool or nothing instead of an exception.
 */
using System;
using System.Linq;
using Get.Front.CaldeLin.DTOs;
using Get.Front.CaldeLin.Exceptions;
using Get.Front.CaldeLin.Extensions;
using Get.Front.CaldeLin.Helpers;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.UI;

namespace Get.Front.CaldeLin.Handlers
{
    internal class DialogHandler
    {
        /// <summary>
        /// Used only as the prefix of the scanned-card log line.
        /// </summary>
        private const    string                                                       _source = "DialogHandler";
        /// <summary>
        /// Метод вызывает диалоговое окно для ввода номера карты клиента Quasanix.
        /// </summary>
        /// <param name="tuple">Заказ, Сервис операций, Представление менеджера.</param>
        /// <param name="quasanixClient">Полученный объект класса клиента Quasanix.</param>
        /// <returns>Получилось ли найти клиента.</returns>
        internal static bool SearchClientDialog((IOrder, IOperationService, IViewManager) tuple, out QuasanixClient quasanixClient)
        {
            try
            {
                // The private overload returns null when the dialog is cancelled, Track2 is empty
                // or the lookup fails. A popup is shown only in the lookup case, so a cancel gives
                // false silently.
                quasanixClient = SearchClientDialog(tuple);
                return quasanixClient != null;
            }
            catch (Exception e) when (e is FormatException
                                      || e is ArgumentOutOfRangeException
                                      || e is OverflowException)
            {
                // Lands here for the FormatException thrown when a client has an empty UserId, as
                // well as for parse and overflow errors. These show the card-format popup and are
                // not logged.
                quasanixClient = null;
                tuple.Item3.ShowErrorPopup("Некорректный формат карты. Попробуйте еще раз.");
                return false;
            }
            catch (Exception e) when (e is System.Net.Http.HttpRequestException
                                      || e is System.Net.WebException)
            {
                // Network failures get a popup that points to the internet connection, and the
                // exception is logged.
                quasanixClient = null;
                tuple.Item3.ShowErrorPopup("Ошибка поиска гостя. Проверьте подключение к интернету.");
                PluginContext.Log.Error(e, string.Empty);
                return false;
            }
            catch (Exception e)
            {
                // Any other failure gets a popup that points to support, and the exception is
                // logged.
                quasanixClient = null;
                tuple.Item3.ShowErrorPopup("Ошибка поиска гостя. Обратитесь в техническую поддержку.");
                PluginContext.Log.Error(e, string.Empty);
                return false;
            }
        }

        /// <summary>
        /// Метод вычисляет и показывает доступный баланс Quasanix.
        /// </summary>
        /// <param name="tuple">Заказ, Сервис операций, Представление менеджера.</param>
        internal static void CalculateAndShowBalance((IOrder, IOperationService, IViewManager) tuple)
        {
            try
            {
                //--------------------------------------------------------------------------
                // Расчитываем количество доступных бонусов
                //--------------------------------------------------------------------------
                if (!QuasanixClientHelper.TryGetQuasanixClientFromOrder(tuple.Item1, out var customData) || customData == null)
                {
                    // When the order has no stored Quasanix record, nothing is shown at all.
                    return;
                }

                // If the order has no customers yet, the stored Quasanix client is attached
                // through OrderHandler before the balance is reported.
                if (!tuple.Item1.CustomerIds.Any())
                {
                    OrderHandler.TryAddClient(tuple.Item1, customData.QuasanixClient, tuple.Item2);
                }

                // A closed record produces a warning with the bonuses already written off, and no
                // new calculation is made.
                if (customData.OrderClosed)
                    PluginContext.Operations.AddWarningMessage($"По данному заказу уже было списано {customData.WriteOffBonuses} бонусов. Повторный расчет доступных бонусов не будет произведен.", "Get.Front.CaldeLin", null);
                else
                {
                    // The calculation uses the order's current ResultSum. The result is shown with
                    // the C2 format, which is currency with two decimals in the current culture.
                    var result = CaldeLinHelper.Calculate(customData, tuple.Item1.ResultSum);
                    PluginContext.Operations.AddNotificationMessage($"Количество доступных к списанию бонусов по заказу №{tuple.Item1.Number} для клиента QUASANIX: {result.TotalRedeemBonuses:C2}", "Get.Front.CaldeLin", null);
                }
            }
            catch (CalculateException e)
            {
                // CalculateException is caught ahead of the general handler so that calculation
                // failures get their own popup text.
                tuple.Item3.ShowErrorPopup("Не удалось рассчитать количество доступных бонусов для клиента. Проверьте подключение к интернету или обратитесь в техническую поддержку.");
                PluginContext.Log.Error(e, string.Empty);
            }
            catch (Exception e)
            {
                tuple.Item3.ShowErrorPopup("Ошибка при попытке получить данные о доступном балансе бонусов. Обратитесь в техническую поддержку.");
                PluginContext.Log.Error(e, string.Empty);
            }
        }

        /// <summary>
        /// Метод открывает диалоговое окно для поиска клиента Quasanix.
        /// </summary>
        /// <param name="tuple">Заказ, Сервис операций, Представление менеджера.</param>
        /// <returns>Клиент Quasanix.</returns>
        private static QuasanixClient SearchClientDialog((IOrder, IOperationService, IViewManager) tuple)
        {
            // The dialog enables the card slider and adds a barcode tab. Its result is cast to
            // CardInputDialogResult, so any other result type becomes null.
            var settings = new ExtendedInputDialogSettings
            {
                EnableCardSlider = true,
                TabTitleBarcode = "Сканировать карту"
            };

            var cardDialogResult = tuple.Item3.ShowExtendedInputDialog("CaldeLin", "Ввод номера карты", settings) as CardInputDialogResult;

            // A cancelled dialog or an empty track returns null without a popup.
            if (cardDialogResult == null || string.IsNullOrEmpty(cardDialogResult.Track2))
                return null;

            var quasanixClient     = QuasanixClientHelper.GetQuasanixClientByCard(cardDialogResult.Track2); 
            // Calculate runs only when the lookup found a client. If either result is null, the
            // card track is logged, a popup is shown and null is returned.
            var calculateResp = quasanixClient == null ? null : CaldeLinHelper.Calculate(quasanixClient);
            
            if (quasanixClient == null || calculateResp == null)
            {
                PluginContext.Log.Error($"Guest will not be added to order #{tuple.Item1.Number}({tuple.Item1.Id}). Could not find guest with card '{cardDialogResult.Track2}'.");
                tuple.Item3.ShowErrorPopup("Не удалось найти или добавить гостя в заказ.");

                return null;
            }

            // A found client with an empty UserId throws FormatException, which the internal
            // overload turns into the card-format popup.
            if (quasanixClient.UserId.Equals(Guid.Empty))
                throw new FormatException("Incorrect format card.");

            if (PluginSettingsHelper.FullLog)
            {
                PluginContext.Log.Info($"[{_source}] - Scaned card: {quasanixClient.UserId}");
            }

            return quasanixClient;
        }
    }
}
