/*
 * Runs one line-item matching job on the service through RequestHandler.SendAsync, so every call
 * carries the current bearer token. The calls go in order: SubmitRequestAsync posts the config and
 * items and returns a request id, WaitForCompletionAsync polls that id until the service reports
 * it is done, and ReceiveMatchesAsync fetches the results into the nested response types.
 * AddItemClient is separate from that job and posts one new item to the line-item database. Every
 * call throws when the service refuses it, so callers handle the failures.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BelveTia.Models
{
    /// <summary>Submits a batch of items to the service's line-item matching.</summary>
    public class RequestMatchClient
    {
        /// <summary>
        /// Serialized as the "Config" object next to "Items"; Newtonsoft keeps these property names
        /// as the JSON keys.
        /// </summary>
        public class ReceiveMatchConfig
        {
            public string ModelName { get; set; }
            public double MaxDepth { get; set; }
            public string Zipcode { get; set; }
            public int ClassificationMode { get; set; }
        }

        /// <summary>One element type or assembly layer to find a line item for.</summary>
        public class ReceiveMatchItem
        {
            public string Category { get; set; }
            public string FamilyName { get; set; }
            public string TypeName { get; set; }
            public string Material { get; set; }
            public string Function { get; set; }
            public string Description { get; set; }
        }

        public class MatchedResult
        {
            public string LineItem { get; set; }
            public string LineItemName { get; set; }
            public string Unit { get; set; }
            public string MasterFormat { get; set; }
            /// <summary>
            /// The nullable doubles keep a null or missing value in the results as null rather than
            /// zero.
            /// </summary>
            public double? UnitCost { get; set; }
            public double? Cost { get; set; }
            public double? Price { get; set; }
            public double? Confidence { get; set; }
        }

        public class ReceiveMatchResult
        {
            public MatchedResult MatchedResult { get; set; }
        }

        /// <summary>
        /// ReceiveMatchesAsync deserializes the results into this type, and each entry wraps one
        /// MatchedResult.
        /// </summary>
        public class ReceiveMatchResponse
        {
            public List<ReceiveMatchResult> Results { get; set; }
        }

        /// <summary>Returns the request id that the status and result calls take.</summary>
        public async Task<string> SubmitRequestAsync(ReceiveMatchConfig config, List<ReceiveMatchItem> items, CancellationToken cancellationToken = default)
        {
            // The token goes to SendAsync, so cancelling aborts the HTTP call itself.
            using var response = await RequestHandler.SendAsync(HttpMethod.Post, "/match/requests", RequestHandler.Json(new { Config = config, Items = items }), cancellationToken);
            // A refusal throws HttpRequestException with the status before the body is read.
            response.EnsureSuccessStatusCode();
            // An answer without RequestId throws here instead of returning null.
            return JObject.Parse(await response.Content.ReadAsStringAsync())["RequestId"].ToString();
        }
    }

    public class StatusCheckClient
    {
        /// <summary>
        /// Polls the request's status every pollInterval, reporting (statusCode, debugInfo), until
        /// the service says it is done; throws TimeoutException once timeout has passed.
        /// </summary>
        public async Task WaitForCompletionAsync(string requestId, IProgress<(int statusCode, int debugInfo)> progress, TimeSpan pollInterval, TimeSpan timeout, CancellationToken cancellationToken = default)
        {
            // The deadline is fixed once, in UTC, before the first poll. For example, a 5-minute
            // timeout with a 2-second interval gives about 150 polls.
            var deadline = DateTime.UtcNow + timeout;
            while (true)
            {
                // Each poll is a fresh request, and its response is disposed before the delay.
                using (var response = await RequestHandler.SendAsync(HttpMethod.Get, $"/match/requests/{requestId}/status", null, cancellationToken))
                {
                    response.EnsureSuccessStatusCode();
                    var status = JObject.Parse(await response.Content.ReadAsStringAsync());
                    // Progress is reported on every poll, including the last one whose Done is
                    // true.
                    progress?.Report((status["StatusCode"].ToObject<int>(), status["DebugInfo"].ToObject<int>()));
                    if (status["Done"].ToObject<bool>()) return;
                }
                // The deadline is checked only after a not-done answer, so a zero timeout still
                // polls once before it throws.
                if (DateTime.UtcNow >= deadline)
                    throw new TimeoutException($"Matching request {requestId} did not finish within {timeout}.");
                // A cancellation during the wait throws TaskCanceledException.
                await Task.Delay(pollInterval, cancellationToken);
            }
        }
    }

    public class ReceiveMatchesClient
    {
        public async Task<RequestMatchClient.ReceiveMatchResponse> ReceiveMatchesAsync(string requestId, CancellationToken cancellationToken = default)
        {
            using var response = await RequestHandler.SendAsync(HttpMethod.Get, $"/match/requests/{requestId}/results", null, cancellationToken);
            response.EnsureSuccessStatusCode();
            // Newtonsoft matches the JSON keys to these properties case-insensitively by default.
            return JsonConvert.DeserializeObject<RequestMatchClient.ReceiveMatchResponse>(await response.Content.ReadAsStringAsync());
        }
    }

    /// <summary>Adds an item to the service's line-item database.</summary>
    public class AddItemClient
    {
        /// <summary>Returns the new item's line item id.</summary>
        public async Task<string> CreateItemAsync(string name, string description, string tradeType, decimal productionRateEachPerHour, decimal laborWagePerHour, decimal materialRate, string quality, string unit)
        {
            // The anonymous type's property names become the JSON keys, and the decimals go out as
            // JSON numbers.
            var body = new
            {
                Name = name, Description = description, TradeType = tradeType,
                ProductionRateEachPerHour = productionRateEachPerHour, LaborWagePerHour = laborWagePerHour,
                MaterialRate = materialRate, Quality = quality, Unit = unit,
            };
            using var response = await RequestHandler.SendAsync(HttpMethod.Post, "/items", RequestHandler.Json(body));
            // The body is read before the status check, so the service's error text becomes the
            // exception message.
            string text = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode) throw new InvalidOperationException(text);
            return JObject.Parse(text)["LineItem"].ToString();
        }
    }
}
