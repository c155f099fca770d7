/*
 * Calculation request body: a user id plus products, each serialized with its price and a type
 * that is always "Food".
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Get.Front.CaldeLin.DTOs;

internal class CalculateRequest
{
    [JsonProperty("userId")]
    internal Guid UserId { get; set; }

    [JsonProperty("products")]
    internal List<Product> Products { get; set; }
}

internal class Product
{
    [JsonProperty("type")]
    internal string Type => "Food";

    [JsonProperty("price")]
    internal decimal Price { get; set; }
}
