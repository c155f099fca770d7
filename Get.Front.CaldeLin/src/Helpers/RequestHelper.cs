/*
 * Builds HTTP request bodies: a form-encoded client-credentials token request carrying the given
 * secret, and a UTF-8 JSON body produced by serializing any object with Newtonsoft.Json.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;

namespace Get.Front.CaldeLin.Helpers
{
    internal class RequestHelper
    {
        internal static FormUrlEncodedContent AuthorizeBody(string clientSecret)
        {
            // The form encoding is application/x-www-form-urlencoded, as the OAuth 2.0
            // client-credentials grant requires.
            return new FormUrlEncodedContent(
                [
                    new KeyValuePair<string, string>("client_id", "iiko.integration.service"),
                    new KeyValuePair<string, string>("grant_type", "client_credentials"),
                    new KeyValuePair<string, string>("client_secret", clientSecret),
                ]);
        }

        internal static StringContent JsonFormat(object data) => new(JsonConvert.SerializeObject(data), Encoding.UTF8, "application/json");
    }
}
