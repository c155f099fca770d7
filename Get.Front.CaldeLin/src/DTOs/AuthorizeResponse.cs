/*
 * Token reply read by Newtonsoft.Json from snake_case fields; the two strings are init-only and
 * ExpiresIn is settable.
 */
using Newtonsoft.Json;

namespace Get.Front.CaldeLin.DTOs;

internal record AuthorizeResponse
{
    [JsonProperty("access_token")] internal string AccessToken { get; init; }

    [JsonProperty("token_type")] internal string TokenType { get; init; }

    [JsonProperty("expires_in")] internal int ExpiresIn { get; set; }
}
