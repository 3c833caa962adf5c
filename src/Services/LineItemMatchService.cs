/*
 * Sends a batch of line-item payloads to a remote matching service and maps each returned match
 * back to the caller's shared-parameter and assembly indices. MatchAsync uses its three clients in
 * a fixed order: submit the batch to get a request id, wait on the status client until that
 * request completes, then fetch the results by the same id. Results are paired with inputs by
 * position, and MasterFormat codes are reformatted into space-separated digit pairs before being
 * returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BelveTia.Models;
using System.Text.RegularExpressions;

namespace BelveTia.Services
{
    using static BelveTia.Models.RequestMatchClient;

    public class LineItemMatchService
    {
        private readonly RequestMatchClient _requestClient = new RequestMatchClient();
        private readonly StatusCheckClient _statusClient = new StatusCheckClient();
        private readonly ReceiveMatchesClient _receiveClient = new ReceiveMatchesClient();

        /// <summary>
        /// Ties one outgoing payload to the indices that say where its match belongs; only Payload
        /// is sent to the server, and the indices stay local for mapping results back.
        /// </summary>
        public sealed class MatchRequestItem
        {
            public int SharedParamIndex { get; set; }
            public int? AssemblyIndex { get; set; }
            public ReceiveMatchItem Payload { get; set; }
        }

        public sealed class MatchResult
        {
            public int SharedParamIndex { get; set; }
            public int? AssemblyIndex { get; set; }
            public string LineItem { get; set; }
            public string LineItemName { get; set; }
            public string Unit { get; set; }
            public string MasterFormat { get; set; }
            public double? UnitCost { get; set; }
            public double? Confidence { get; set; }
        }

        public async Task<IReadOnlyList<MatchResult>> MatchAsync(
            string zipcode,
            IEnumerable<MatchRequestItem> items,
            IProgress<(int statusCode, int debugInfo)> progress,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            if (items == null) throw new ArgumentNullException("items");

            var itemList = items.ToList();
            if (itemList.Count == 0) return Array.Empty<MatchResult>();

            // Build request configuration
            var config = new ReceiveMatchConfig
            {
                ModelName = "gpt-4.1-mini",
                MaxDepth = 1.0,
                Zipcode = zipcode,
                ClassificationMode = 1
            };

            // Submit batch and wait for completion
            var payloadItems = itemList.Select(a => a.Payload).ToList();
            // The request id returned here is the only link between submission, status polling and
            // retrieval, so these three awaits must stay in this order; the wait is given 500 ms
            // and two minutes as its time spans.
            string requestId = await _requestClient.SubmitRequestAsync(config, payloadItems, cancellationToken);
            await _statusClient.WaitForCompletionAsync(
                requestId,
                progress,
                TimeSpan.FromMilliseconds(500),
                TimeSpan.FromMinutes(2.0),
                cancellationToken);

            // Retrieve matched results
            var response = await _receiveClient.ReceiveMatchesAsync(requestId, cancellationToken);
            var results = new List<MatchResult>();
            var serverResults = response?.Results ?? new List<ReceiveMatchResult>();
            // Pairing is purely by index, so the server's results must come back in submission
            // order; surplus entries on either side are ignored. For example, 5 items and 4
            // results give 4 iterations.
            int count = Math.Min(serverResults.Count, itemList.Count);
            for (int i = 0; i < count; i++)
            {
                var mapping = itemList[i];
                var matched = serverResults[i]?.MatchedResult;
                // Unmatched entries are skipped, so the returned list can be shorter than the
                // input, and callers must rely on SharedParamIndex rather than list position.
                if (matched == null) continue;
                results.Add(new MatchResult
                {
                    SharedParamIndex = mapping.SharedParamIndex,
                    AssemblyIndex = mapping.AssemblyIndex,
                    LineItem = matched.LineItem,
                    LineItemName = matched.LineItemName,
                    Unit = matched.Unit,
                    MasterFormat = NormalizeMasterFormat(matched.MasterFormat),
                    UnitCost = matched.UnitCost ?? matched.Cost ?? matched.Price,
                    Confidence = matched.Confidence
                });
            }

            return results;
        }

        /// <summary>
        /// Normalizes MasterFormat to XX XX XX (two-digit pairs separated by spaces).
        /// Examples:
        /// "071119" -> "07 11 19", "07 11" -> "07 11", "0711 19" -> "07 11 19"
        /// </summary>
        private static string NormalizeMasterFormat(string masterFormatRaw)
        {
            if (string.IsNullOrWhiteSpace(masterFormatRaw)) return masterFormatRaw;

            string trimmed = masterFormatRaw.Trim();

            // Already in the expected format
            if (Regex.IsMatch(trimmed, "^\\d{2}\\s\\d{2}\\s\\d{2}$")) return trimmed;

            // Extract only digits
            string digits = new string(trimmed.Where(char.IsDigit).ToArray());
            // Input with no digits at all is returned exactly as given, untrimmed.
            if (digits.Length == 0) return masterFormatRaw;

            // Cap to max three pairs
            int maxTake = Math.Min(6, digits.Length);
            // Digits beyond six are dropped, so "07111900" becomes "07 11 19".
            string limited = digits.Substring(0, maxTake);

            // Split into pairs
            var pairs = new List<string>();
            // An odd digit count leaves a one-digit final group: "07111" yields pairs "07", "11",
            // "1" and returns "07 11 1".
            for (int i = 0; i < limited.Length; i += 2)
            {
                int take = Math.Min(2, limited.Length - i);
                pairs.Add(limited.Substring(i, take));
            }

            return string.Join(" ", pairs);
        }
    }
}
