/*
 * Builds one shared test environment for the till tests: a temporary folder holding a copy of
 * front.json and a rewritten plug-in config, a local QUASANIX server and a running Front. The
 * config file is written before the server and Front start, so both see the rewritten values.
 * Front reads its input from the AnswerQueue, which tests fill ahead of time. Balance signs in to
 * the same server with the shared secret. Dispose shuts down Front, then the server, then removes
 * the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using IikoFront;
using Microsoft.AspNetCore.Builder;

namespace Enterprise.Tests
{
    // The plug-in keeps static state, so one till with one QUASANIX serves every till test.
    public sealed class TillFixture : IDisposable
    {
        private readonly string _folder = Directory.CreateTempSubdirectory("till").FullName;

        public TillFixture()
        {
            // The configs subfolder must exist before the config file is written there.
            Directory.CreateDirectory(Path.Combine(_folder, "configs"));
            File.Copy(Path.Combine(AppContext.BaseDirectory, "data", "front.json"), Path.Combine(_folder, "front.json"));
            var config = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", "configs", "CaldeLinConfig.json")));
            // Auto-property initializers run before this constructor body, so both ports already
            // hold values here.
            config["BaseUrl"] = $"http://127.0.0.1:{QuasanixPort}";
            config["WaiterPort"] = WaiterPort;
            // With the full log the plug-in logs each sign-in, which tells when a settings change is applied.
            config["FullLog"] = "True";
            // The secret comes from the config file, so the server and Balance use the same value
            // the plug-in reads.
            Secret = (string)config["ClientSecret"];
            // Original keeps the exact text written to ConfigPath.
            Original = config.ToJsonString();
            ConfigPath = Path.Combine(_folder, "configs", "CaldeLinConfig.json");
            File.WriteAllText(ConfigPath, Original);
            Quasanix = QuasanixServer.Start(QuasanixPort, Secret);
            Front = new Front(_folder, Answers, TextWriter.Null);
            Front.Start();
        }

        public int QuasanixPort { get; } = NancyTests.FreePort();
        public int WaiterPort { get; } = NancyTests.FreePort();
        public string Secret { get; }
        public string ConfigPath { get; }
        public string Original { get; }
        public WebApplication Quasanix { get; set; }
        public AnswerQueue Answers { get; } = new AnswerQueue();
        public Front Front { get; }

        // The guest's balance, as QUASANIX calculates it for a sum above any balance.
        public int Balance(string userId)
        {
            using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{QuasanixPort}") };
            var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["client_id"] = QuasanixServer.ClientId, ["grant_type"] = "client_credentials", ["client_secret"] = Secret
            });
            // The calls block on Result, so Balance runs synchronously on the test thread.
            var token = JsonNode.Parse(http.PostAsync("/identityserver/connect/token", form).Result.Content.ReadAsStringAsync().Result);
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string)token["access_token"]);
            var body = new { userId, products = new[] { new { type = "Food", price = 1_000_000 } } };
            var answer = http.PostAsJsonAsync("/loyaltyservice/v1/api/loyalty/calculate", body).Result;
            return (int)JsonNode.Parse(answer.Content.ReadAsStringAsync().Result)["totalRedeemBonuses"];
        }

        public void Dispose()
        {
            // Front stops before the server it talks to.
            Front.Quit();
            Quasanix.StopAsync().Wait();
            try
            {
                // Only an IOException is ignored, which leaves the temporary folder behind; other
                // errors still propagate.
                Directory.Delete(_folder, true);
            }
            catch (IOException)
            {
            }
        }
    }

    public class AnswerQueue : TextReader
    {
        private readonly Queue<string> _lines = new Queue<string>();

        public void Add(string line) => _lines.Enqueue(line);

        public void Clear() => _lines.Clear();

        /// <summary>
        /// An empty queue returns null, which TextReader callers read as the end of input.
        /// </summary>
        public override string ReadLine() => _lines.TryDequeue(out var line) ? line : null;
    }
}
