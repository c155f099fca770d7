/*
 * Loyalty user reference, holding only the user Guid under "userId".
 */
using Newtonsoft.Json;
using System;

namespace Get.Front.CaldeLin.DTOs
{
    internal record QuasanixClient
    {
        [JsonProperty("userId")]
        public Guid UserId { get; init; }
    }
}
