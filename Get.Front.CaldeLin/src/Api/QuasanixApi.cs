/*
 * Calls the external loyalty service to calculate bonuses, write bonuses off and cancel bills
 * through ApiClient, signing in on demand. Each public call first reads _notAuthorized, which
 * requests a token when ApiClient.AuthorizeCompleted is false and throws AuthorizeException if
 * that fails. A successful sign-in stores the token as the Authorization header on the shared HTTP
 * client and sets the flag, so later calls skip signing in until a 401 or a client rebuild clears
 * it.
 */
using System.Threading.Tasks;
using Get.Front.CaldeLin.DTOs;
using Get.Front.CaldeLin.Enums;
using Get.Front.CaldeLin.Exceptions;
using Get.Front.CaldeLin.Helpers;
using Resto.Front.Api;

namespace Get.Front.CaldeLin.Api
{
    internal class QuasanixApi
    {
        #region Special
        private static bool _notAuthorized
        {
            // Reading this property has a side effect: it is true only when no sign-in is recorded
            // and a fresh attempt also fails.
            get => !ApiClient.AuthorizeCompleted && !TryAuthorize();
        }

        internal static bool TryAuthorize()
        {
            // Blocks on the async token request; a null result comes from a 404 or from any
            // failure that ApiClient absorbs.
            AuthorizeResponse authorizeResult = AuthorizeAsync(PluginSettingsHelper.ClientSecret).Result;
            if (authorizeResult is null || string.IsNullOrEmpty(authorizeResult.AccessToken))
            {
                ApiClient.AuthorizeCompleted = false;
                return false;
            }
            ApiClient.AddAuthorizeHeader(authorizeResult.TokenType, authorizeResult.AccessToken);
            ApiClient.AuthorizeCompleted = true;
            if (PluginSettingsHelper.FullLog) PluginContext.Log.Info($"Saved token [{authorizeResult.TokenType}]");
            return ApiClient.AuthorizeCompleted;
        }
        #endregion

        #region External Service
        /// <summary>
        /// Авторизация во внешнем сервисе
        /// </summary>
        private static async Task<AuthorizeResponse> AuthorizeAsync(string clientSecret)
        {
            return await ApiClient.RequestAsync<AuthorizeResponse>("/identityserver/connect/token", RequestType.POST, RequestHelper.AuthorizeBody(clientSecret));
        }

        /// <summary>
        /// Отправить на расчет бонусов
        /// </summary>
        internal async static Task<CalculateResponse?> CalculateAsync(CalculateRequest calculateRequest)
        {
            if (_notAuthorized) throw new AuthorizeException("Failed to log in to the external QUASANIX service.");

            return await ApiClient.RequestAsync<CalculateResponse?>(
                "/loyaltyservice/v1/api/loyalty/calculate",
                RequestType.POST,
                RequestHelper.JsonFormat(calculateRequest));
        }

        /// <summary>
        /// Отправить на списание бонусов
        /// </summary>
        internal async static Task<bool> AquireAsync(AquireRequest aquireRequest)
        {
            if (_notAuthorized) throw new AuthorizeException("Failed to log in to the external QUASANIX service.");

            // False means either that the service answered false or that the request failed, since
            // ApiClient returns default on errors.
            return await ApiClient.RequestAsync<bool>(
                "/tngintegrationservice/v1/api/loyalty/food-bonus",
                RequestType.POST,
                RequestHelper.JsonFormat(aquireRequest));
        }
        #endregion

        /// <summary>
        /// Аннулировать чек по Aquire
        /// </summary>
        internal async static Task<bool> ReturnPaymentAsync(CancelAquireRequest cancelAquireRequest)
        {
            if (_notAuthorized) throw new AuthorizeException("Failed to log in to the external QUASANIX service.");

            return await ApiClient.RequestAsync<bool>(
                "/tngintegrationservice/v1/api/bill/cancel",
                RequestType.POST,
                RequestHelper.JsonFormat(cancelAquireRequest));
        }
    }
}
