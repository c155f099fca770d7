using Get.Front.CaldeLin.DTOs;
using Get.Front.CaldeLin.Extensions;
using Get.Front.CaldeLin.Handlers;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Search;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using System;
using System.Linq;

namespace Get.Front.CaldeLin.Helpers
{
    internal class QuasanixClientHelper
    {
        internal static QuasanixClient GetQuasanixClientByCard(string scannedCard)
        {
            try
            {
                // The scanned card text is expected to be the guest's JSON; a null result or a
                // parse error is logged and gives null.
                return Newtonsoft.Json.JsonConvert.DeserializeObject<QuasanixClient>(scannedCard)
                    ?? throw new FormatException("Incorrect card format. No guest details found.");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex);

                return null;
            }
        }

        /// <summary>
        /// Return QUASANIX client, if not found - create QUASANIX client in iiko.
        /// </summary>
        internal static IClient GetQuasanixClientFromIiko()
        {
            try
            {
                string customerNumber = "9000000000";
                string phone = "79000000000";

                // Phones are compared after removing '+', '-' and spaces, so a number stored as
                // "+7 900-000-00-00" matches "79000000000". All loyalty guests share this one iiko
                // client, which is created on first use.
                var quasanixClient = PluginContext.Operations.SearchClients(customerNumber, CaldeLinPlugin.Credentials,
                    SearchType.Contains, ClientFields.All)?.Where(c => c.Phones.Any(p => p.Value.Replace("+", string.Empty).Replace("-", string.Empty).Replace(" ", string.Empty).Equals(phone)))?.FirstOrDefault()
                    ?? PluginContext.Operations.CreateClient(
                        Guid.NewGuid(),
                        "CaldeLin Client",
                        [
                            new PhoneDto
                            {
                                IsMain = true,
                                PhoneValue = phone
                            },
                        ],
                        customerNumber,
                        DateTime.Now,
                        CaldeLinPlugin.Credentials)
                        ?? throw new NullReferenceException("Error create client to iiko.");

                PluginContext.Log.Info($"Client '{quasanixClient.Name}'({quasanixClient.Id}) successfully founded\\created to iiko.");

                return quasanixClient;
            }
            catch (PermissionDeniedException ex)
            {
                PluginContext.Operations.AddErrorMessage("Недостаточно прав для добавления гостя в заказ.", "Get.Front.CaldeLin");
                PluginContext.Log.Error(ex);

                return null;
            }
            catch (NullReferenceException)
            {
                PluginContext.Log.Error("Error create client to iiko.");

                return null;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex);

                return null;
            }
        }

        /// <summary>
        /// Trying to get customData for order. Tries to get customData by the ID of the ordinary or composite order.
        /// </summary>
        internal static bool TryGetQuasanixClientFromOrder(IOrder order, out CustomData customData)
        {
            // Data is looked up first by the order's own id, then by its group order id for orders
            // in a combined check.
            if (!CustomDataHandler.TryGet(order.Id, out customData))
            {
                // If no data was found by the ID of the current order, the order may be part of a combined check. Let's try to find the resulting order.
                if (!order.GroupOrderId.HasValue
                    || !CustomDataHandler.TryGet(order.GroupOrderId.Value, out customData)
                    || customData == null)
                {
                    return false;
                }

                // There is data on the combined order. Further the logic is different, data should be added to the main order.
                if (customData.OrderClosed)
                {
                    // If the order included in the check was closed directly, it is necessary to clear old data before adding data for the new main order.
                    if (!CaldeLinHelper.CancelAquier(customData))
                    {
                        throw new Exception($"Failed send refund by order {order.Number}({order.Id})(groupOrderId:{order.GroupOrderId.Value}).");
                    }

                    customData = customData with
                    {
                        OrderClosed = false,
                        OrderSended = false,
                        TotalBonuses = 0,
                        WriteOffBonuses = 0,
                    };

                    CustomDataHandler.AddOrUpdate(customData);
                }

                // Each grouped order writes the same values from the current order; the new
                // TransactionId gives the next send a fresh reference.
                foreach (var item in PluginContext.Operations.GetOrders(false, false).Where(o => o.GroupOrderId.HasValue && o.GroupOrderId.Value.Equals(order.GroupOrderId.Value)).ToList())
                {
                    customData = customData with
                    {
                        OrderResultSum = order.ResultSum,
                        OrderId = order.Id,
                        OrderNumber = order.Number,
                        TransactionId = Guid.NewGuid()
                    };

                    CustomDataHandler.AddOrUpdate(customData);
                }
            }

            // A different order number means the stored data is being reused for another order;
            // the number is updated before the data is sent again.
            if (!customData.OrderNumber.Equals(order.Number))
            {
                // If the numbers don't match, it's a sign that the previous order was not sent. need to reset the data and retransmit.
                customData.OrderNumber = order.Number;

                CustomDataHandler.AddOrUpdate(customData);
            }

            return true;
        }
    }
}
