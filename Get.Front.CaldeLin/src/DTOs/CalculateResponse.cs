/*
 * Calculation reply read by Newtonsoft.Json: integer totals of bonuses to redeem and bonuses to
 * accrue.
 */
using Newtonsoft.Json;

namespace Get.Front.CaldeLin.DTOs;

internal record CalculateResponse
{
    [JsonProperty("totalRedeemBonuses")]
    internal int TotalRedeemBonuses { get; init; }

    [JsonProperty("totalAccrueBonuses")]
    internal int TotalAccrueBonuses { get; init; }
}
