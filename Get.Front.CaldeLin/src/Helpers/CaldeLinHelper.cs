/*
 * Wraps the QuasanixApi calls the plugin makes: calculating bonuses available for a sum or a
 * client, sending (acquiring) an order with or without a bonus write-off, returning a payment by
 * its transaction reference, and resending stored orders. Every call blocks on the async API
 * result instead of awaiting it. Order state is kept in CustomData records through
 * CustomDataHandler, changed with `with` copies and saved by AddOrUpdate. The payment-item
 * overload of TrySendOrder saves an order as closed along with whether the API accepted it, and
 * TrySendAllNotSendedOrders later picks up closed but unsent records and marks each as sent once
 * the API accepts it.
 */
using Get.Front.CaldeLin.Api;
using Get.Front.CaldeLin.DTOs;
using Get.Front.CaldeLin.Exceptions;
using Get.Front.CaldeLin.Extensions;
using Get.Front.CaldeLin.Handlers;
using Get.Front.CaldeLin.Processors;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using System;
using System.Linq;

namespace Get.Front.CaldeLin.Helpers
{
    internal class CaldeLinHelper
    {
        /// <summary>
        /// Sends a single product priced at the whole order sum, so the available write-off is
        /// calculated against the order total rather than per item.
        /// </summary>
        internal static CalculateResponse Calculate(CustomData customData, decimal resultSum)
        {
            try
            {
                var calculateRequest = new CalculateRequest
                {
                    UserId = customData.QuasanixClient.UserId,
                    Products =
                    [
                        new Product
                        {
                            Price = resultSum
                        }
                    ]
                };

                // Faults from the task reach the caller wrapped in an AggregateException because
                // of .Result and are handled below; a null response becomes a CalculateException
                // here, inside the try.
                return QuasanixApi.CalculateAsync(calculateRequest).Result
                    ?? throw new CalculateException("Error in calculating bonuses available for write-off.");
            }
            catch (AggregateException ex)
            {
                // Logs the underlying fault, then replaces it with a CalculateException so callers
                // only have to handle one exception type.
                PluginContext.Log.Error(ex);
                throw new CalculateException("Error in calculating bonuses available for write-off.");
            }
            catch (Exception ex) when (ex is CalculateException or AuthorizeException)
            {
                // These pass through unchanged, including the CalculateException raised for a null
                // response above.
                throw;
            }
        }

        /// <summary>
        /// Attempt to send all previously unsent orders when the Front is reloaded.
        /// </summary>
        internal static void TrySendAllNotSendedOrders()
        {
            try
            {
                // Selects records that are closed but not yet accepted by QUASANIX; a failed item keeps
                // its flag and is tried again next time.
                var notSended = CustomDataHandler.GetAll()?.Where(i => i.OrderClosed && !i.OrderSended)?.ToList() ?? [];

                if (!notSended.Any()) return;

                foreach (var item in notSended)
                {
                    // Each record is sent on its own, with its stored reference, write-off and
                    // sum; a false result leaves the record untouched, so it is selected again on
                    // the next run.
                    if (!QuasanixApi.AquireAsync(
                        new AquireRequest
                        {
                            UserId = item.QuasanixClient.UserId,
                            Reference = item.TransactionId,
                            RedeemBonuses = item.WriteOffBonuses,
                            Price = item.OrderResultSum
                        }).Result)
                    {
                        PluginContext.Operations.AddErrorMessage(
                            $"Заказ №{item.OrderNumber} не удалось отправить в сервис лояльности QUASANIX. " +
                            $"Следующая попытка будет предпринята при перезагрузке iikoFront. "+
                            $"Также вы можете попробовать отправить заказы вручную.", "Get.Front.CaldeLin");

                        // A failed order does not stop the loop; the remaining orders are still
                        // tried.
                        continue;
                    }

                    // The record is marked as sent only after the API returns true.
                    CustomDataHandler.AddOrUpdate(item with
                    {
                        OrderSended = true
                    });

                    PluginContext.Operations.AddNotificationMessage($"Заказ №{item.OrderNumber} успешно отправлен в сервис лояльности QUASANIX.", "Get.Front.CaldeLin");
                }
            }
            catch (Exception ex)
            {
                // An exception stops the rest of the loop; records already saved as sent stay
                // sent, and the others keep their unsent flag for the next attempt.
                PluginContext.Operations.AddErrorMessage("Ошибка, при попытке отправить в сервис QUASANIX ранее не отправленные заказы.", "Get.Front.CaldeLin");
                PluginContext.Log.Error(ex);
            }
        }

        /// <summary>
        /// Sending an order that has been fully paid for bonuses.
        /// </summary>
        internal static bool TrySendOrder(IOrder order, CustomData customData, Resto.Front.Api.Data.Payments.IPaymentItem paymentItem)
        {
            // The cast truncates the fraction, so a bonus payment of 150.75 writes off 150
            // bonuses.
            int writeOffBonuses = (int)paymentItem.Sum;

            // There is no try here, so an API exception propagates and the record below is not
            // saved.
            var send = QuasanixApi.AquireAsync(
                new AquireRequest
                {
                    UserId = customData.QuasanixClient.UserId,
                    Price = order.ResultSum,
                    RedeemBonuses = writeOffBonuses,
                    Reference = customData.TransactionId
                }).ConfigureAwait(false).GetAwaiter().GetResult();

            // The order is saved as closed even when the send fails, so TrySendAllNotSendedOrders
            // can resend it later.
            customData = customData with
            {
                WriteOffBonuses = writeOffBonuses,
                OrderClosed = true,
                OrderSended = send,
                OrderResultSum = order.ResultSum
            };

            CustomDataHandler.AddOrUpdate(customData);

            return send;
        }

        /// <summary>
        /// Sending an order without writing off the customer's bonuses.
        /// </summary>
        internal static bool TrySendOrder(IOrder order, CustomData customData)
        {
            try
            {
                // At the moment of payment in the iiko order, there are no discounts yet, so no write-offs will be made, but the transaction will be recorded for QUASANIX analytics.
                return QuasanixApi.AquireAsync(
                    new AquireRequest
                    {
                        UserId = customData.QuasanixClient.UserId,
                        Price = order.ResultSum,
                        RedeemBonuses = 0,
                        Reference = customData.TransactionId
                    }).ConfigureAwait(false).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                // Unlike the overload above, a failure here is only logged and returned as false;
                // no CustomData record is updated.
                PluginContext.Log.Error(ex);

                return false;
            }
        }

        /// <summary>
        /// Canceling payment in QUASANIX by return.
        /// </summary>
        internal static bool CancelAquier(CustomData customData) =>
            QuasanixApi.ReturnPaymentAsync(
                new CancelAquireRequest
                {
                    Reference = customData.TransactionId
                }).Result;

        /// <summary>
        /// To display the available balance in Guestcard.
        /// </summary>
        internal static CalculateResponse Calculate(QuasanixClient quasanixClient) =>
            QuasanixApi.CalculateAsync(
                new CalculateRequest
                {
                    UserId = quasanixClient.UserId,
                    Products =
                    [
                        new Product
                        {
                            // A zero price means no purchase is calculated; the response is only
                            // used to read the client's balance.
                            Price = decimal.Zero
                        }
                    ]
                }).Result;
    }
}
