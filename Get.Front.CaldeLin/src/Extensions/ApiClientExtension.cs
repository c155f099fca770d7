/*
 * HttpClient extensions that set or clear default headers, which then go out with every later
 * request from that client.
 */
using System.Collections.Generic;
using System.Net.Http;

namespace Get.Front.CaldeLin.Extensions;

internal static class ApiClientExtension
{
    internal static void AddHeaders(this HttpClient httpClient, Dictionary<string, string> headers)
    {
        foreach (var header in headers)
        {
            // Removing first makes a repeated key replace its value instead of adding a second
            // value to the header.
            httpClient.DefaultRequestHeaders.Remove(header.Key);
            httpClient.DefaultRequestHeaders.Add(header.Key, header.Value);
        }
    }

    internal static void RemoveHeaders(this HttpClient httpClient, List<string> headersKeys)
    {
        headersKeys.ForEach(key => { httpClient.DefaultRequestHeaders.Remove(key); });
    }
}
