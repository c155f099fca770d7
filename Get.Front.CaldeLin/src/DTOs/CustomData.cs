/*
 * Per-order state serialized by Newtonsoft under the lowerCamel names shown; the JsonProperty
 * attributes are what let it read and write these internal properties.
 */
using Newtonsoft.Json;
using System;

namespace Get.Front.CaldeLin.DTOs
{
    internal record CustomData
    {
        [JsonProperty("orderId")]
        internal Guid OrderId { get; set; }

        [JsonProperty("transactionId")]
        internal Guid TransactionId { get; set; }

        [JsonProperty("orderNumber")]
        internal int OrderNumber { get; set; }

        [JsonProperty("orderClosed")]
        internal bool OrderClosed { get; set; }

        [JsonProperty("quasanixClient")]
        internal QuasanixClient? QuasanixClient { get; set; }

        [JsonProperty("totalBonuses")]
        internal int TotalBonuses { get; set; }

        [JsonProperty("writeOffBonuses")]
        internal int WriteOffBonuses { get; set; }

        [JsonProperty("orderSended")]
        internal bool OrderSended { get; set; }

        [JsonProperty("orderResultSum")]
        internal decimal OrderResultSum { get; set; }
    }
}
