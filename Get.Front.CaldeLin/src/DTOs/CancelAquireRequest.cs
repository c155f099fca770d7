/*
 * Body for the bill cancel call, carrying only the reference Guid.
 */
using Newtonsoft.Json;
using System;

namespace Get.Front.CaldeLin.DTOs
{
    internal class CancelAquireRequest
    {
        [JsonProperty("reference")]
        internal Guid Reference { get; set; }
    }
}
