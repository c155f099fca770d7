// Stand-in for the maker's Get.Component.WebServerComponent: the waiter web server, served through
// the project's NancyHost.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Get.Component.WebServerComponent.Helpers;
using Get.Component.WebServerComponent.WaiterModel.DTOs;
using Nancy;
using Nancy.Hosting.Self;
using Newtonsoft.Json;

namespace Get.Component.WebServerComponent.WaiterModel
{
    public class WaiterWebServer : IDisposable
    {
        private readonly NancyHost _host;

        public WaiterWebServer(int port, string name, Func<string, CheckinRequest, Response> checkin, Func<string, BaseRequest, Response> checkout,
            Func<string, Response> loyalty, Func<string, Response> paymentLimits)
        {
            _host = new NancyHost(new WaiterBootstrapper(() => new WaiterModule(name, checkin, checkout, loyalty, paymentLimits)), new Uri($"http://localhost:{port}/"));
            _host.Start();
        }

        public void Dispose() => _host.Dispose();

        private class WaiterBootstrapper : DefaultNancyBootstrapper
        {
            private readonly Func<NancyModule> _module;

            public WaiterBootstrapper(Func<NancyModule> module) => _module = module;

            protected override IEnumerable<Func<NancyModule>> GetModuleFactories() => new[] { _module };
        }

        private class WaiterModule : NancyModule
        {
            public WaiterModule(string name, Func<string, CheckinRequest, Response> checkin, Func<string, BaseRequest, Response> checkout,
                Func<string, Response> loyalty, Func<string, Response> paymentLimits)
            {
                Post[$"/{name}/orders/{{orderId}}/checkin"] = p => Handle(() => checkin(p["orderId"], Body<CheckinRequest>()));
                Post[$"/{name}/orders/{{orderId}}/checkout"] = p => Handle(() => checkout(p["orderId"], Body<BaseRequest>()));
                Get[$"/{name}/orders/{{orderId}}/loyalty"] = p => Handle(() => loyalty(p["orderId"]));
                Get[$"/{name}/orders/{{orderId}}/payment-limits"] = p => Handle(() => paymentLimits(p["orderId"]));
            }

            private T Body<T>() where T : new()
                => JsonConvert.DeserializeObject<T>(new StreamReader(Request.Body, Encoding.UTF8).ReadToEnd()) ?? new T();

            /// <summary>
            /// An exception from a handler is answered with 400 and its message in JSON.
            /// </summary>
            private static Response Handle(Func<Response> handler)
            {
                try
                {
                    return handler();
                }
                catch (Exception ex)
                {
                    return new Response
                    {
                        StatusCode = HttpStatusCode.BadRequest,
                        ContentType = "application/json",
                        Contents = StreamConvertHelper.GetStringContents(new { message = ex.Message })
                    };
                }
            }
        }
    }
}

namespace Get.Component.WebServerComponent.WaiterModel.DTOs
{
    public class BaseRequest
    {
    }

    public class CheckinRequest : BaseRequest
    {
        [JsonProperty("value")] public string Value { get; set; }
    }

    public class PaymentLimitsResponse
    {
        [JsonProperty("depositSum")] public decimal DepositSum { get; set; }
        [JsonProperty("bonusSum")] public decimal BonusSum { get; set; }
    }

    public class LoyaltyResponse
    {
        [JsonProperty("userWallets")] public List<UserWallet> UserWallets { get; set; }
    }

    public class UserWallet
    {
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("balance")] public decimal Balance { get; set; }
    }
}

namespace Get.Component.WebServerComponent.Helpers
{
    public static class StreamConvertHelper
    {
        public static Action<Stream> GetStringContents(object model) => stream =>
        {
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(model));
            stream.Write(bytes, 0, bytes.Length);
        };
    }
}
