/*
 * Serves the four requests that the waiter web server routes here. Checkin finds a loyalty client
 * from a scanned value and attaches it to an order, and CheckOut removes the stored custom data
 * and the client. GetPaymentLimits and GetLoyalty read the order's custom data and report its
 * redeemable bonuses. Each method parses orderId as a Guid and loads the order. Any exception is
 * logged and rethrown as a WaiterApiException with the original message, so the caller sees one
 * exception type.
 */
using Get.Component.WebServerComponent.WaiterModel.DTOs;
using Get.Front.CaldeLin.Exceptions;
using Get.Front.CaldeLin.Extensions;
using Get.Front.CaldeLin.Handlers;
using Get.Front.CaldeLin.Helpers;
using Nancy;
using Newtonsoft.Json;
using Resto.Front.Api;
using Get.Component.WebServerComponent.Helpers;
using System;
using System.Collections.Generic;

namespace Get.Front.CaldeLin.Waiter
{
    internal class WaiterApi
    {
        /// <summary>
        /// Returns 204 on success. Its own WaiterApiExceptions are also caught and wrapped again,
        /// so the rethrown exception carries the same user-facing message with the first one as its
        /// inner exception.
        /// </summary>
        public static Response Checkin(string orderId, CheckinRequest checkinRequest)
        {
            try
            {
                // A malformed orderId makes Guid.Parse throw, which reaches the caller as a
                // WaiterApiException carrying the parse error's message.
                var order = PluginContext.Operations.GetOrderById(Guid.Parse(orderId));
                PluginContext.Log.Info($"Request Checkin from iikoWaiter to order #{order.Number}({order.Id}).");

                var quasanixClient = QuasanixClientHelper.GetQuasanixClientByCard(checkinRequest.Value);
                // The calculation runs only when a client was found. Here it only checks that the
                // client can be calculated for; its result is not used further.
                var calcResponse = quasanixClient == null ? null : CaldeLinHelper.Calculate(quasanixClient);

                if (quasanixClient == null || calcResponse == null)
                {
                    PluginContext.Log.Error($"Error when trying to get client data by identify {checkinRequest.Value}.");
                    throw new WaiterApiException("Не удалось найти клиента по указанному QR-коду. Проверьте наличие интернета на точке и убедитесь, что сканируете корректный QR-код.");
                }

                PluginContext.Log.Info($"Try adding guest to order {order.Number}...");
                if (!OrderHandler.TryAddClient(order, quasanixClient))
                    throw new WaiterApiException($"Не удалось привязать гостя QUASANIX к заказу {order.Number}!");

                PluginContext.Log.Info($"Success added guest to order #{order.Number}, response to iikoWaiter: {HttpStatusCode.NoContent}");
                return new Response { ContentType = "application/json", StatusCode = HttpStatusCode.NoContent };
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex, "iikoWaiter checkin error.");
                throw new WaiterApiException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Custom data is removed before the client; if Remove throws, the client stays on the
        /// order.
        /// </summary>
        public static Response CheckOut(string orderId, BaseRequest checkoutRequest)
        {
            try
            {
                var order = PluginContext.Operations.GetOrderById(Guid.Parse(orderId));
                PluginContext.Log.Info($"Request CheckOut from iikoWaiter to order #{order.Number}({order.Id}).");

                CustomDataHandler.Remove(order.Id);
                PluginContext.Log.Info($"Success remove guest from order #{order.Number}({order.Id}). Response iikoWaiter: {HttpStatusCode.NoContent}");
                OrderHandler.RemoveClientFromOrder(order);
                return new Response { ContentType = "application/json", StatusCode = HttpStatusCode.NoContent };
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Error CheckOut guest from order!", ex);
                throw new WaiterApiException(ex.Message, ex);
            }
        }

        public static Response GetPaymentLimits(string orderId)
        {
            try
            {
                var order = PluginContext.Operations.GetOrderById(Guid.Parse(orderId));
                PluginContext.Log.Info($"Request PaymentLimits from iikoWaiter to order #{order.Number}({order.Id}).");

                // A missing or null entry means there is nothing to calculate, so the answer is
                // 204 rather than an error.
                if (!CustomDataHandler.TryGet(order.Id, out var customData) || customData == null)
                {
                    return new Response { StatusCode = HttpStatusCode.NoContent };
                }

                // Calculated against the order's current ResultSum, so the limit follows changes
                // to the order total.
                var calcResponse = CaldeLinHelper.Calculate(customData, order.ResultSum);
                if (calcResponse == null)
                    return new Response { StatusCode = HttpStatusCode.NoContent };

                // Only bonuses are offered; the deposit is always 0. For example,
                // TotalRedeemBonuses of 150 gives DepositSum 0 and BonusSum 150.
                var response = new PaymentLimitsResponse { DepositSum = 0, BonusSum = calcResponse.TotalRedeemBonuses };

                PluginContext.Log.Info($"Response to iikoWaiter: {JsonConvert.SerializeObject(response)}");
                return new Response { StatusCode = HttpStatusCode.OK, ContentType = "application/json", Contents = StreamConvertHelper.GetStringContents(response) };
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Error GetPaymentLimits guest from order!", ex);
                throw new WaiterApiException(ex.Message, ex);
            }
        }

        public static Response GetLoyalty(string orderId)
        {
            try
            {
                var order = PluginContext.Operations.GetOrderById(Guid.Parse(orderId));
                PluginContext.Log.Info($"Request PaymentLimits from iikoWaiter to order #{order.Number}({order.Id}).");

                if (!CustomDataHandler.TryGet(order.Id, out var customData) || customData == null)
                    return new Response { StatusCode = HttpStatusCode.NoContent };

                // Uses the same data and calculation as GetPaymentLimits, so both endpoints report
                // the same redeemable figure for an order.
                var calcResponse = CaldeLinHelper.Calculate(customData, order.ResultSum);
                if (calcResponse == null)
                    return new Response { StatusCode = HttpStatusCode.NoContent };

                // The wallet balance is the redeemable bonus amount for this order's sum, returned
                // as a single wallet.
                var response = new LoyaltyResponse
                {
                    UserWallets = new List<UserWallet> { new UserWallet { Balance = calcResponse.TotalRedeemBonuses, Name = "CaldeLin Client" } }
                };

                PluginContext.Log.Info($"Response to iikoWaiter: {JsonConvert.SerializeObject(response)}");
                return new Response { ContentType = "application/json", StatusCode = HttpStatusCode.OK, Contents = StreamConvertHelper.GetStringContents(response) };
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Error GetLoyalty guest from order!", ex);
                throw new WaiterApiException(ex.Message, ex);
            }
        }
    }
}
