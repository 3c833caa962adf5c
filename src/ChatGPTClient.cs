/*
 * Sends a batch of prompts to the service's revit-chatgpt endpoint as one MessagePack POST and
 * turns the reply into a list of strings. The static constructor builds one HttpClient that every
 * call shares and sets the process-wide MessagePack resolver. Each method clears the client's
 * default headers and then adds a bearer header from RequestHandler.AuthToken before it posts.
 * BatchSendChatGPT logs heavily and returns a single entry for the whole batch.
 * BatchSendChatGPTOptimized returns one entry per prompt and tries several reply shapes. HTTP,
 * parsing and network failures come back as text entries, not as exceptions.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Net;
using System.Collections.Concurrent;
using System.Diagnostics;
using MessagePack;
using Newtonsoft.Json;

namespace BelveTia
{
    /// <summary>
    /// Error shape read from a non-success reply. String keys mean it is read from a MessagePack
    /// map keyed "code", "message" and "data". The result is only decoded, never used for the
    /// returned text.
    /// </summary>
    [MessagePackObject]
    public class ChatGptError
    {
        [Key("code")]
        public int Code { get; set; }
        [Key("message")]
        public string Message { get; set; }
        [Key("data")]
        public string Data { get; set; }
    }

    /// <summary>
    /// Reply shape tried first on success. Data is a nested map whose "messages" array holds the
    /// answers. A reply without a "data" key leaves Data null, which both methods treat as "no
    /// messages".
    /// </summary>
    [MessagePackObject]
    public class ChatGptResponse
    {
        [Key("code")]
        public int Code { get; set; }
        [Key("message")]
        public string Message { get; set; }
        [Key("data")]
        public ChatGptResponseData Data { get; set; }
    }

    /// <summary>
    /// One string per answer. The optimized method maps them to prompts by index, so answer i
    /// belongs to prompt i.
    /// </summary>
    [MessagePackObject]
    public class ChatGptResponseData
    {
        [Key("messages")]
        public List<string> Messages { get; set; }
    }

    // Alternative response structure in case the data structure is different
    [MessagePackObject]
    public class SimpleChatGptResponse
    {
        [Key("message")]
        public string Message { get; set; }
    }

    // Another alternative structure
    [MessagePackObject]
    public class AlternativeChatGptResponse
    {
        /// <summary>
        /// Same keys as ChatGptResponse, but "data" is a plain string. It is reached only when the
        /// nested-map shape fails to deserialize. Data is preferred over Message when both are
        /// present.
        /// </summary>
        [Key("code")]
        public int Code { get; set; }
        [Key("message")]
        public string Message { get; set; }
        [Key("data")]
        public string Data { get; set; }
    }

    public class ChatGPTClient
    {
        /// <summary>
        /// Shared by all instances and calls, so the default headers set in one call stay in place
        /// for the next. The 15-second timeout applies to each request, and a timeout surfaces as
        /// an exception that reaches the outer catch.
        /// </summary>
        private static readonly HttpClient httpClient;

        /// <summary>
        /// Runs once, before the class is first used. Assigning
        /// MessagePackSerializer.DefaultOptions is process-wide and affects every serializer call
        /// in the process that passes no explicit options.
        /// </summary>
        static ChatGPTClient()
        {
            httpClient = new HttpClient();
            httpClient.Timeout = TimeSpan.FromSeconds(15);
            // The generated formatters of the response types come first; everything else, such as
            // the anonymous request body, falls through to the standard resolver.
            MessagePackSerializer.DefaultOptions = MessagePackSerializerOptions.Standard.WithResolver(
                MessagePack.Resolvers.CompositeResolver.Create(GeneratedMessagePackResolver.Instance, MessagePack.Resolvers.StandardResolver.Instance));
        }

        /// <summary>
        /// Always returns a list with exactly one entry, whatever the prompt count. On success with
        /// three prompts and messages ["a","b","c"], the entry is "a\nb\nc". Otherwise it is a
        /// placeholder or an error text.
        /// </summary>
        public async Task<List<string>> BatchSendChatGPT(List<string> prompts)
        {
            var results = new List<string>();

            try
            {
                System.Diagnostics.Debug.WriteLine($"=== CHATGPT API CALL DEBUG START ===");
                System.Diagnostics.Debug.WriteLine($"BaseUrl: {RequestHandler.BaseUrlGPTDemo}");
                System.Diagnostics.Debug.WriteLine($"AuthToken exists: {!string.IsNullOrEmpty(RequestHandler.AuthToken)}");
                System.Diagnostics.Debug.WriteLine($"AuthToken length: {RequestHandler.AuthToken?.Length ?? 0}");
                System.Diagnostics.Debug.WriteLine($"Number of prompts: {prompts.Count}");
                
                // Log first few prompts for debugging
                for (int i = 0; i < Math.Min(3, prompts.Count); i++)
                {
                    // Math.Min keeps Substring in range, so a prompt shorter than 100 characters
                    // is logged whole.
                    System.Diagnostics.Debug.WriteLine($"Prompt {i + 1}: {prompts[i].Substring(0, Math.Min(100, prompts[i].Length))}...");
                }

                // One model name per prompt, so the "model" and "prompt" arrays have equal length
                // and line up index for index. Three prompts give three identical names.
                var models = new List<string>();
                for (int i = 0; i < prompts.Count; i++)
                {
                    models.Add("gpt-4.1-nano");
                }

                // The standard resolver writes this anonymous type as a MessagePack map keyed by
                // its property names, "model" and "prompt".
                var requestBody = new
                {
                    model = models,
                    prompt = prompts
                };

                System.Diagnostics.Debug.WriteLine($"Request body models count: {models.Count}");

                // Serialize to MessagePack
                var msgPackBytes = MessagePackSerializer.Serialize(requestBody);

                System.Diagnostics.Debug.WriteLine($"MessagePack serialized size: {msgPackBytes.Length} bytes");

                var content = new ByteArrayContent(msgPackBytes);
                content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/x-msgpack");

                // Clearing drops every default header, not only Authorization. The header is then
                // rebuilt from the token current at call time, so a changed token takes effect on
                // the next call.
                httpClient.DefaultRequestHeaders.Clear();
                httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {RequestHandler.AuthToken}");

                System.Diagnostics.Debug.WriteLine($"Request URL: {RequestHandler.BaseUrlGPTDemo}/revit-chatgpt");
                System.Diagnostics.Debug.WriteLine($"Content-Type: {content.Headers.ContentType}");
                System.Diagnostics.Debug.WriteLine($"Authorization header set: {httpClient.DefaultRequestHeaders.Authorization != null}");

                var stopwatch = Stopwatch.StartNew();
                // A timeout or connection failure throws here and is turned into a single "Error:
                // ..." entry by the outer catch.
                var response = await httpClient.PostAsync($"{RequestHandler.BaseUrlGPTDemo}/revit-chatgpt", content);
                stopwatch.Stop();

                System.Diagnostics.Debug.WriteLine($"API call completed in {stopwatch.ElapsedMilliseconds}ms");
                System.Diagnostics.Debug.WriteLine($"Response Status Code: {response.StatusCode}");
                System.Diagnostics.Debug.WriteLine($"Response IsSuccessStatusCode: {response.IsSuccessStatusCode}");

                // The body is read as text only for the log lines. PostAsync buffers the content,
                // so the later ReadAsByteArrayAsync can read the same body again.
                string responseJson = await response.Content.ReadAsStringAsync();
                System.Diagnostics.Debug.WriteLine($"Response Content Length: {responseJson.Length} characters");
                System.Diagnostics.Debug.WriteLine($"Response Content (first 500 chars): {responseJson.Substring(0, Math.Min(500, responseJson.Length))}");

                if (response.IsSuccessStatusCode)
                {
                    try
                    {
                        System.Diagnostics.Debug.WriteLine("Attempting to deserialize MessagePack response...");
                        
                        // Read raw bytes from response
                        var responseBytes = await response.Content.ReadAsByteArrayAsync();
                        System.Diagnostics.Debug.WriteLine($"Response bytes length: {responseBytes.Length}");
                        
                        // A body that does not match the map shape throws here. The catch below
                        // turns that into a single "Error parsing response: ..." entry.
                        var chatGptResponse = MessagePackSerializer.Deserialize<ChatGptResponse>(responseBytes);

                        System.Diagnostics.Debug.WriteLine($"Deserialized response code: {chatGptResponse.Code}");
                        System.Diagnostics.Debug.WriteLine($"Deserialized response message: {chatGptResponse.Message}");
                        System.Diagnostics.Debug.WriteLine($"Data.Messages count: {chatGptResponse.Data?.Messages?.Count ?? 0}");

                        // Null Data, null Messages and an empty list all fall to the placeholder
                        // entry.
                        if (chatGptResponse.Data?.Messages != null && chatGptResponse.Data.Messages.Count > 0)
                        {
                            // Join all answers into a single string separated by newlines
                            var joinedResponse = string.Join("\n", chatGptResponse.Data.Messages);
                            System.Diagnostics.Debug.WriteLine($"Joined response length: {joinedResponse.Length}");
                            results.Add(joinedResponse);
                        }
                        else
                        {
                            results.Add("No response message found");
                        }
                    }
                    catch (Exception ex)
                    {
                        results.Add($"Error parsing response: {ex.Message}");
                    }
                }
                else
                {
                    // The error body is decoded only so failures can be written to the console.
                    // The returned text depends only on the status code.
                    try
                    {
                        var responseBytes = await response.Content.ReadAsByteArrayAsync();
                        ChatGptError errorObj = null;
                        try
                        {
                            errorObj = MessagePackSerializer.Deserialize<ChatGptError>(responseBytes);
                        }
                        catch (Exception deserEx)
                        {
                            // Log the specific deserialization error
                            Console.WriteLine($"Failed to deserialize as ChatGptError: {deserEx.Message}");
                            Console.WriteLine($"Raw response: {responseJson}");
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Failed to decode MessagePack error: {ex.Message}");
                        Console.WriteLine($"Raw response: {responseJson}");
                    }
                    // StatusCode formats as its enum name, so a 401 reply gives "Error:
                    // Unauthorized".
                    results.Add($"Error: {response.StatusCode}");
                }
            }
            catch (Exception ex)
            {
                // simple debug output to console
                Console.WriteLine($"=== CHATGPT EXCEPTION ===");
                // Reached before any entry is added, so the list still ends with exactly one item.
                results.Add($"Error: {ex.Message}");
            }

            return results;
        }

        /// <summary>
        /// Sends the same request as BatchSendChatGPT with little logging. With a non-null list it
        /// returns exactly prompts.Count entries on every path, so callers can pair results with
        /// prompts by index. An empty prompt list gives an empty result.
        /// </summary>
        public async Task<List<string>> BatchSendChatGPTOptimized(List<string> prompts)
        {
            var results = new List<string>();

            try
            {
                var models = new List<string>();
                for (int i = 0; i < prompts.Count; i++)
                {
                    models.Add("gpt-4.1-nano");
                }

                var requestBody = new
                {
                    model = models,
                    prompt = prompts
                };

                // Serialize to MessagePack
                var msgPackBytes = MessagePackSerializer.Serialize(requestBody);

                var content = new ByteArrayContent(msgPackBytes);
                content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/x-msgpack");

                httpClient.DefaultRequestHeaders.Clear();
                httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {RequestHandler.AuthToken}");

                // Failures here are caught by the outer catch, which repeats the exception message
                // once per prompt.
                var response = await httpClient.PostAsync($"{RequestHandler.BaseUrlGPTDemo}/revit-chatgpt", content);
                string responseJson = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    try
                    {
                        var responseBytes = await response.Content.ReadAsByteArrayAsync();

                        // Try multiple deserialization approaches
                        string responseMessage = null;
                        // The answers of the standard shape, one per prompt, kept apart.
                        List<string> messages = null;

                        // Each fallback runs only when the previous shape fails to deserialize. A
                        // ChatGptResponse that parses but has no messages leaves responseMessage
                        // null and does not try the other shapes. The shape with a string data
                        // field comes before the one with only a message, which any map fits.
                        try
                        {
                            // First try: Standard ChatGptResponse structure
                            var chatGptResponse = MessagePackSerializer.Deserialize<ChatGptResponse>(responseBytes);
                            if (chatGptResponse.Data?.Messages != null && chatGptResponse.Data.Messages.Count > 0)
                            {
                                messages = chatGptResponse.Data.Messages;
                                responseMessage = string.Join("\n", messages);
                            }
                        }
                        catch
                        {
                            try
                            {
                                // Second try: Alternative response structure
                                var altResponse = MessagePackSerializer.Deserialize<AlternativeChatGptResponse>(responseBytes);
                                // If both Data and Message are null, responseMessage stays null
                                // and every prompt gets the placeholder.
                                responseMessage = altResponse.Data ?? altResponse.Message;
                            }
                            catch
                            {
                                try
                                {
                                    // Third try: Simple response with just message
                                    var simpleResponse = MessagePackSerializer.Deserialize<SimpleChatGptResponse>(responseBytes);
                                    responseMessage = simpleResponse.Message;
                                }
                                catch
                                {
                                    try
                                    {
                                        // Fourth try: Direct string response
                                        var stringResponse = MessagePackSerializer.Deserialize<string>(responseBytes);
                                        responseMessage = stringResponse;
                                    }
                                    catch
                                    {
                                        try
                                        {
                                            // Fifth try: Try as object and extract message dynamically
                                            dynamic dynamicResponse = MessagePackSerializer.Deserialize<object>(responseBytes);
                                            // Whatever ToString returns for the decoded value
                                            // becomes the single response text, which is then
                                            // split by lines below.
                                            responseMessage = dynamicResponse?.ToString();
                                        }
                                        catch (Exception ex5)
                                        {
                                            // If all attempts fail, throw an exception to trigger the outer catch block
                                            throw new Exception($"All parsing attempts failed. Last error: {ex5.Message}");
                                        }
                                    }
                                }
                            }
                        }

                        // Null or empty text from every shape ends in one placeholder per prompt.
                        if (!string.IsNullOrEmpty(responseMessage))
                        {
                            // The standard shape's answers are taken as they are, so an answer
                            // with line breaks keeps its slot. A single text is split one answer
                            // per line; mixed "\r\n" endings give no empty entries because
                            // empties are removed. Example: "a\r\nb" with 2 prompts gives ["a","b"].
                            string[] answers = messages?.ToArray() ?? responseMessage.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);

                            // If we have at least as many answers as prompts, take one answer per prompt
                            if (!(answers.Length < prompts.Count))
                            {
                                // Extra answers are dropped. With 2 prompts and 3 answers, only
                                // the first two are kept.
                                for (int i = 0; i < prompts.Count; i++)
                                {
                                    results.Add(answers[i]);
                                }
                            }
                            else
                            {
                                // If we have fewer answers than prompts, add all answers
                                results.AddRange(answers);

                                // Fill the remaining prompts with a placeholder message
                                for (int i = answers.Length; i < prompts.Count; i++)
                                {
                                    // With 3 prompts and answers ["a"], the result is ["a",
                                    // placeholder, placeholder].
                                    results.Add("No response message found");
                                }
                            }
                        }
                        else
                        {
                            // Fallback: add "No response message found" for each prompt
                            for (int i = 0; i < prompts.Count; i++)
                            {
                                results.Add("No response message found");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // This includes the exception thrown when all five shapes fail, so each
                        // prompt gets "Error parsing response: All parsing attempts failed. Last
                        // error: ..." with the last error's message.
                        for (int i = 0; i < prompts.Count; i++)
                        {
                            results.Add($"Error parsing response: {ex.Message}");
                        }
                    }
                }
                else
                {
                    try
                    {
                        // As in the other method, the error body is decoded only for console
                        // output.
                        var responseBytes = await response.Content.ReadAsByteArrayAsync();
                        ChatGptError errorObj = null;
                        try
                        {
                            errorObj = MessagePackSerializer.Deserialize<ChatGptError>(responseBytes);
                        }
                        catch (Exception deserEx)
                        {
                            // Log the specific deserialization error
                            Console.WriteLine($"Failed to deserialize as ChatGptError: {deserEx.Message}");
                            Console.WriteLine($"Raw response: {responseJson}");
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Failed to decode MessagePack error: {ex.Message}");
                        Console.WriteLine($"Raw response: {responseJson}");
                    }

                    for (int i = 0; i < prompts.Count; i++)
                    {
                        // A 401 reply with two prompts gives ["Error: Unauthorized", "Error:
                        // Unauthorized"].
                        results.Add($"Error: {response.StatusCode}");
                    }
                }
            }
            catch (Exception ex)
            {
                for (int i = 0; i < prompts.Count; i++)
                {
                    results.Add($"Error: {ex.Message}");
                }
            }

            return results;
        }
    }
}
