/*
 * Purchase request body for Newtonsoft.Json; OrderHandler fills Reference with the record's
 * TransactionId and RedeemBonuses with zero.
 */
using System;
using Newtonsoft.Json;

namespace Get.Front.CaldeLin.DTOs;

internal class AquireRequest
{
    [JsonProperty("userId")] internal Guid UserId { get; set; }

    [JsonProperty("price")] internal decimal Price { get; set; }

    [JsonProperty("redeemBonuses")] internal int RedeemBonuses { get; set; }

    [JsonProperty("reference")] internal Guid Reference { get; set; }
}
