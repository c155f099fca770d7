/*
 * Reacts to front-terminal order events to bind a QuasanixClient guest to an order, keep that
 * order's guest record in CustomDataHandler, and send or refund the record's transaction through
 * CaldeLinHelper. Each path reads the record by order id, derives a changed copy with a
 * with-expression and writes it back, so the OrderClosed and OrderSended flags and TransactionId
 * carry the order's state between calls. Binding also adds an iiko client to the order, and
 * unbinding removes that client and the plugin's payment item. A static counter shared by the add
 * and remove paths bounds retries when the order is in use elsewhere.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Get.Front.CaldeLin.DTOs;
using Get.Front.CaldeLin.Extensions;
using Get.Front.CaldeLin.Helpers;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Get.Front.CaldeLin.Handlers;

internal class OrderHandler
{
    /// <summary>
    /// Shared by TryAddClient and RemoveClientFromOrder; reset to 0 on success or once retries run
    /// out.
    /// </summary>
    private static uint _retryAttempts;

    /// <summary>
    /// Makes sure an order with a stored guest record has credentials and a client, then shows the
    /// bonus balance. Only OperationCanceledException is caught: it is shown as a popup and
    /// rethrown, so the caller still receives the cancellation, while other exceptions pass through
    /// with no popup.
    /// </summary>
    internal static void CalculateAvailableBonuses((IOrder order, IPointOfSale pointOfSale, IOperationService os,
        IViewManager viewManager, INavigatingToPaymentScreenOperationContext
        operationContext) tuple)
    {
        try
        {
            // No stored guest record for this order: nothing to calculate, and no credentials are
            // loaded.
            if (!QuasanixClientHelper.TryGetQuasanixClientFromOrder(tuple.order, out var customData)) return;

            // TryGetCredentials writes straight into the static CaldeLinPlugin.Credentials field,
            // which the order operations below pass along.
            if (!PluginSettingsHelper.TryGetCredentials(out CaldeLinPlugin.Credentials))
                throw new OperationCanceledException(
                    "Некорректный пни-код в настройках конфигурации плагина. Исправьте пин-код и попробуйте еще раз.");

            // A client is added only when the order has none; an order that already has any client
            // is left as is.
            if (!tuple.order.CustomerIds.Any() && !AddIikoClientToOrder(tuple.order, tuple.os))
                throw new OperationCanceledException(
                    "Не удалось добавить гостя iiko в заказ. Попробуйте еще раз или обратитесь в техническую поддержку.");

            DialogHandler.CalculateAndShowBalance((tuple.order, tuple.os, tuple.viewManager));
        }
        catch (OperationCanceledException ex)
        {
            tuple.viewManager.ShowErrorPopup(ex.Message);
            // A bare throw keeps the original stack trace.
            throw;
        }
    }

    /// <summary>
    /// Binds the guest to the order and stores it as the order's record. Returns false on missing
    /// credentials, a failed refund, failed storage, repeated lock conflicts or any other error;
    /// failing only to add the iiko client still returns true, with a warning.
    /// </summary>
    internal static bool TryAddClient(IOrder order, QuasanixClient quasanixClient, IOperationService? os = null)
    {
        try
        {
            // Without valid credentials it returns false with no message, unlike RemoveClient,
            // which shows one.
            if (!PluginSettingsHelper.TryGetCredentials(out CaldeLinPlugin.Credentials)) return false;

            // An existing record means the order is being rebound to another guest.
            if (QuasanixClientHelper.TryGetQuasanixClientFromOrder(order, out var customData))
            {
                // A closed record has already sent its transaction, so it is refunded before the
                // new guest takes over; if the refund fails, the method returns and the old record
                // stays stored.
                if (customData is { OrderClosed: true })
                {
                    if (!CaldeLinHelper.CancelAquier(customData))
                    {
                        PluginContext.Operations.AddErrorMessage(
                            $"Не удалось провести возврат бонусов по заказу №{order.Number}. Новый гость не будет привязан.",
                            "Get.Front.CaldeLin");
                        return false;
                    }

                    // The refunded record starts again as an open order with a fresh transaction.
                    customData = customData with { OrderSended = false, OrderClosed = false, TotalBonuses = 0, TransactionId = Guid.NewGuid(), WriteOffBonuses = 0 };
                }

                // Dropped here so that TryAdd below stores the rebuilt record in its place.
                CustomDataHandler.Remove(order.Id);
            }

            // Defaults to the plugin-wide operation service; the recursive retry passes this
            // resolved value on.
            os ??= PluginContext.Operations;

            // When a guest is replaced, the existing record is reused, so TransactionId and the
            // bonus totals of an open order carry over and only the guest and order fields change.
            customData = customData is not null
                ? customData with
                {
                    OrderId = order.Id,
                    OrderNumber = order.Number,
                    QuasanixClient = quasanixClient
                }
                : new CustomData
                {
                    OrderResultSum = order.ResultSum,
                    OrderClosed = false,
                    OrderSended = false,
                    OrderId = order.Id,
                    OrderNumber = order.Number,
                    QuasanixClient = quasanixClient,
                    TotalBonuses = 0,
                    WriteOffBonuses = 0,
                    TransactionId = Guid.NewGuid()
                };

            // On failure no record remains, because any earlier one was already removed above.
            if (!CustomDataHandler.TryAdd(customData))
            {
                os.AddErrorMessage("Не удалось сохранить данные о госте в заказе. Обратитесь в техническую поддержку.",
                    "Get.Front.CaldeLin");
                PluginContext.Log.Error($"Failed to add guest to order #{order.Number}({order.Id}).");
                return false;
            }

            // The record is already stored, so a failed client add only warns, and the method
            // still returns true.
            if (!AddIikoClientToOrder(order, os))
            {
                PluginContext.Log.Error($"Failed add iiko client to order #{order.Number}({order.Id}).");
                os.AddWarningMessage(
                    $"Гость успешно привязан к заказу №{order.Number}. Однако произошла ошибка при попытке добавить гостя iiko в заказ. Добавьте гостя вручную или попробуйте привязать гостя заново.",
                    "Get.Front.CaldeLin");
            }
            else
            {
                PluginContext.Log.Info($"Guest QUASANIX successfully added to order #{order.Number}({order.Id}).");
                os.AddNotificationMessage($"Гость успешно привязан к заказу №{order.Number}.", "Get.Front.CaldeLin");
            }

            // Success clears the counter for the next lock conflict.
            _retryAttempts = 0;
            return true;
        }
        catch (EntityAlreadyInUseException ex)
        {
            // Only the final failing pass, when the counter already reads 5, logs the full
            // exception; earlier passes log just the message.
            if (_retryAttempts >= 5)
            {
                PluginContext.Log.Error(ex);
                PluginContext.Log.Error(
                    $"Failed to add a guest to order #{order.Number}({order.Id}) after 5 attempts, since the order is open in iikoFront.");
            }
            else
            {
                PluginContext.Log.Error(ex.Message);
            }

            PluginContext.Operations.AddErrorMessage(
                $"Не удается добавить гостя в заказ №{order.Number}. Выйдите из заказа на всех терминалах.",
                "Get.Front.CaldeLin");
            // The old value is compared before incrementing. Starting from 0, conflicts at values
            // 0 to 4 sleep 2 s and recurse, so the sixth conflicting call sees 5, resets the
            // counter and returns false after about 10 s of waiting.
            if (_retryAttempts++ >= 5)
            {
                _retryAttempts = 0;
                return false;
            }

            Thread.Sleep(2000);
            // The retry uses the same arguments, and each level returns the inner result
            // unchanged.
            return TryAddClient(order, quasanixClient, os);
        }
        catch (Exception ex)
        {
            // Any other error, including one thrown by the refund or storage calls, ends the
            // attempt without a retry.
            PluginContext.Operations.AddErrorMessage(
                "Ошибка при попытке добавить гостя в заказ. Обратитесь в техническую поддержку.",
                "Get.Front.CaldeLin");
            PluginContext.Log.Error(ex);
            return false;
        }
    }

    /// <summary>
    /// Unbinds the guest by deleting the stored record, removing the iiko client and deleting the
    /// plugin's payment item, in that order. Orders without a record are left untouched; errors are
    /// shown as a popup and logged, not rethrown.
    /// </summary>
    internal static void RemoveClient((IOrder order, IOperationService os, IViewManager viewManager) tuple)
    {
        try
        {
            if (!PluginSettingsHelper.TryGetCredentials(out CaldeLinPlugin.Credentials))
            {
                PluginContext.Operations.AddErrorMessage(
                    "Некорректный пин-код в настройках конфигурации плагина. Исправьте пин-код и попробуйте еще раз.",
                    "Get.Front.CaldeLin");
                return;
            }

            if (!QuasanixClientHelper.TryGetQuasanixClientFromOrder(tuple.order, out var customData)) return;

            CustomDataHandler.Remove(tuple.order.Id);

            RemoveClientFromOrder(tuple.order, tuple.os);

            // Re-read after the client removal so the payment lookup works on the order's current
            // state.
            tuple.order = PluginContext.Operations.GetOrderById(tuple.order.Id);

            // Only the first payment of the plugin's payment type is deleted.
            var paymentItem = tuple.order.Payments.FirstOrDefault(p => p.Type.Id == CaldeLinPlugin.PaymentType!.Id);
            if (paymentItem is not null)
                tuple.os.DeletePaymentItem(paymentItem, tuple.order, CaldeLinPlugin.Credentials);

            PluginContext.Operations.AddNotificationMessage("Гость QUASANIX отвязан от заказа", "Get.Front.CaldeLin");
        }
        catch (Exception ex)
        {
            tuple.viewManager.ShowErrorPopup(
                "Ошибка при попытке отвязать гостя от заказа. Обратитесь в техническую поддержку.");
            PluginContext.Log.Error(ex);
        }
    }

    /// <summary>
    /// Removes the order's first client only when it is the one named "CaldeLin Client", so any
    /// other client is left in place. Lock conflicts retry the way TryAddClient does and share its
    /// counter; other errors show a message and are logged.
    /// </summary>
    internal static void RemoveClientFromOrder(IOrder order, IOperationService? os = null)
    {
        try
        {
            os ??= PluginContext.Operations;

            // With no clients there is nothing to remove, and the retry counter is not touched.
            if (!order.CustomerIds.Any()) return;

            // Only the first id in CustomerIds is examined; any further clients are ignored.
            var guest = PluginContext.Operations.GetClientById(order.CustomerIds.First());
            if (!guest.Name.Equals("CaldeLin Client")) return;

            os.RemoveOrderClient(order, guest, CaldeLinPlugin.Credentials);

            _retryAttempts = 0;
        }
        catch (EntityAlreadyInUseException ex)
        {
            if (_retryAttempts >= 5)
            {
                PluginContext.Log.Error(ex);
                PluginContext.Log.Error(
                    $"Failed to remove a guest from order #{order.Number}({order.Id}) after 5 attempts, since the order is open in iikoFront.");
            }

            PluginContext.Operations.AddErrorMessage(
                $"Не удается удалить гостя из заказа №{order.Number}. Выйдите из заказа на всех терминалах.",
                "Get.Front.CaldeLin");
            // Unlike TryAddClient, the short message is logged on every pass, including the final
            // one.
            PluginContext.Log.Error(ex.Message);
            // Same count as TryAddClient: up to five 2 s retries, then the counter resets and the
            // method returns with the client still on the order.
            if (_retryAttempts++ >= 5)
            {
                _retryAttempts = 0;
                return;
            }

            Thread.Sleep(2000);
            RemoveClientFromOrder(order, os);
        }
        catch (Exception ex)
        {
            PluginContext.Operations.AddErrorMessage($"Ошибка при удалении гостя iiko из заказа №{order.Number}.",
                "Get.Front.CaldeLin");
            PluginContext.Log.Error(ex);
        }
    }

    /// <summary>
    /// Sends a bound order's transaction. It skips changes made on other terminals, orders with no
    /// open record and orders paid with the plugin's payment type. The record is then marked closed
    /// whatever the send result, with OrderSended holding that result, so this handler does not
    /// send the same record again. Errors are only logged.
    /// </summary>
    internal static void SendPayByOrder(EntityChangedEventArgs<IOrder> args)
    {
        try
        {
            var order = args.Entity;
            // Only the terminal that made the change goes on, so the send happens on that single
            // terminal.
            if (order.LastChangedTerminalId != PluginContext.Operations.GetHostTerminal().Id) return;

            if (order is null || !CustomDataHandler.TryGet(order.Id, out var customData) || customData is null ||
                customData.OrderClosed) return;

            // An order that carries the plugin's payment type is skipped.
            if (order.Payments.Any(p => p.Type.Id.Equals(CaldeLinPlugin.PaymentType!.Id))) return;

            var requestAquireOrRefund = new AquireRequest
            {
                UserId = customData.QuasanixClient.UserId,
                Reference = customData.TransactionId,
                Price = order.ResultSum,
                RedeemBonuses = 0
            };

            // The boolean from TrySendOrder becomes OrderSended and chooses the message below.
            var isSended = CaldeLinHelper.TrySendOrder(order, customData);

            // OrderResultSum is refreshed to the current sum. For example, a record bound while
            // the order totalled 500 stores 650 if the order now totals 650.
            customData = customData with { OrderSended = isSended, OrderClosed = true, OrderResultSum = order.ResultSum };
            CustomDataHandler.AddOrUpdate(customData);

            switch (isSended)
            {
                case false:
                    PluginContext.Log.Error(
                        $"Failed to send information for order #{order.Number}({order.Id}) in the QUASANIX service. Bonuses will not be awarded. The next attempt will be made after rebooting iikoFront. You can also submit unshipped orders manually.");
                    PluginContext.Operations.AddErrorMessage(
                        $"Не удалось отправить информацию по заказу №{order.Number} в сервис QUASANIX. Бонусы не будут начислены. Следующая попытка будет предпринята после перезагрузки iikoFront. Также вы можете отправить неотправленные заказы вручную. Либо обратитесь в техническую поддержку.",
                        "Get.Front.CaldeLin");
                    break;
                case true:
                    PluginContext.Log.Info(
                        $"Order #{order.Number}({order.Id}) has been successfully sent to the QUASANIX service.");
                    PluginContext.Operations.AddNotificationMessage(
                        $"Заказ №{order.Number} успешно отправлен в сервис QUASANIX.", "Get.Front.CaldeLin");
                    break;
            }
        }
        catch (Exception ex)
        {
            PluginContext.Log.Error(ex);
        }
    }

    /// <summary>
    /// Refunds the order's sent transaction and then drops its record. Unsent records are dropped
    /// without calling the service. This method has no try/catch, so any exception reaches the
    /// caller.
    /// </summary>
    internal static void CancelAquireBeforeDeleteOrder(EntityChangedEventArgs<IOrder> args)
    {
        var order = args.Entity;
        if (order.LastChangedTerminalId != PluginContext.Operations.GetHostTerminal().Id) return;

        // Changes for orders without a stored record are ignored.
        if (order is null || !CustomDataHandler.TryGet(order.Id, out var customData)) return;
        if (order.Payments.Any(p => p.Type.Id.Equals(CaldeLinPlugin.PaymentType!.Id))) return;
        // Nothing was sent, so there is nothing to refund; OrderClosed is not checked.
        if (!customData!.OrderSended)
        {
            CustomDataHandler.Remove(customData.OrderId);
            return;
        }

        // The record is removed after this whether or not the refund succeeded, so a failed refund
        // is only reported.
        switch (CaldeLinHelper.CancelAquier(customData))
        {
            case false:
                PluginContext.Log.Error(
                    $"Return payment result is null for order #{order.Number}({order.Id}). TransactionId: {customData.TransactionId}.");
                PluginContext.Operations.AddErrorMessage(
                    $"Ошибка возврата по заказу №{order.Number}. Обратитесь в техническую поддержку. Гость отвязан от заказа.",
                    "Get.Front.CaldeLin");
                break;
            case true:
                PluginContext.Log.Info(
                    $"Success refund by order #{order.Number}({order.Id}). TransactionId: {customData.TransactionId}.");
                PluginContext.Operations.AddNotificationMessage(
                    $"Возврат бонусов по заказу №{order.Number} прошел успешно. Гость отвязан от заказа.",
                    "Get.Front.CaldeLin");
                break;
        }

        CustomDataHandler.Remove(order.Id);
    }

    /// <summary>
    /// Moves the source order's guest onto each order produced by a split. A closed source is
    /// refunded first, each new id gets a copy of the record, and the source record is removed.
    /// Changes from other terminals and orders without a record are ignored; errors show a message
    /// and are logged.
    /// </summary>
    internal static void SplitedByCashRegisters((IOrder sourceOrder, Guid[] newOrderIds,
        IUser user) tuple)
    {
        try
        {
            if (tuple.sourceOrder is null) return;
            if (tuple.sourceOrder.LastChangedTerminalId != PluginContext.Operations.GetHostTerminal().Id) return;

            if (!CustomDataHandler.TryGet(tuple.sourceOrder.Id, out var customData)) return;

            // A failed refund is reported, but the copies below are still made.
            if (customData!.OrderClosed)
            {
                if (CaldeLinHelper.CancelAquier(customData))
                {
                    customData = customData with
                    {
                        OrderClosed = false,
                        OrderSended = false,
                        TotalBonuses = 0,
                        WriteOffBonuses = 0,
                        TransactionId = Guid.NewGuid()
                    };
                    CustomDataHandler.AddOrUpdate(customData);
                }
                else
                {
                    PluginContext.Operations.AddErrorMessage(
                        $"Не удалось провести возврат по заказу №{tuple.sourceOrder.Number}. Обратитесь в техническую поддержку.",
                        "Get.Front.CaldeLin");
                    PluginContext.Log.Error(
                        $"Failed send refund by order {tuple.sourceOrder.Number}({tuple.sourceOrder.Id}).");
                }
            }

            // Each copy keeps the guest, OrderNumber and other unlisted fields of the source, but
            // gets its own TransactionId, zeroed totals and sum, and an open state. For example, a
            // split into two orders yields two records with two new TransactionIds.
            foreach (var orderId in tuple.newOrderIds)
                CustomDataHandler.AddOrUpdate(customData with
                {
                    OrderResultSum = 0,
                    OrderId = orderId,
                    TransactionId = Guid.NewGuid(),
                    OrderClosed = false,
                    OrderSended = false,
                    TotalBonuses = 0,
                    WriteOffBonuses = 0
                });

            // The source record is removed last, after every copy has been stored.
            CustomDataHandler.Remove(tuple.sourceOrder.Id);
        }
        catch (Exception ex)
        {
            PluginContext.Operations.AddErrorMessage(
                $"Ошибка привязки гостя к новым заказам после разделения заказа №{tuple.sourceOrder.Number}. Добавьте гостя в заказы вручную.",
                "Get.Front.CaldeLin");
            PluginContext.Log.Error(ex);
        }
    }

    /// <summary>
    /// Adds the client returned by QuasanixClientHelper.GetQuasanixClientFromIiko to the order. A
    /// zero estimated guest count is first raised to 1 and the order re-read, so that
    /// AddClientToOrder receives the updated order. Returns false when no such client is found.
    /// </summary>
    private static bool AddIikoClientToOrder(IOrder order, IOperationService os)
    {
        var guest = QuasanixClientHelper.GetQuasanixClientFromIiko();

        if (order.EstimatedGuestsCount == 0)
        {
            os.ChangeEstimatedOrderGuestsCount(1, order, CaldeLinPlugin.Credentials);
            order = os.GetOrderById(order.Id);
        }

        return guest is not null && os.AddClientToOrder(order, guest, CaldeLinPlugin.Credentials);
    }
}
