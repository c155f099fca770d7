/*
 * JSON payload holding a transactionId that may be null.
 */
using System;
using Newtonsoft.Json;

namespace Get.Front.CaldeLin.DTOs;

internal class PayExternalData
{
    [JsonProperty("transactionId")] internal Guid? TransactionId { get; init; }
}
