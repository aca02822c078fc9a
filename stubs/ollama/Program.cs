// Stands in for Ollama (http://127.0.0.1:11434): /api/tags, /api/chat and the OpenAI-compatible /v1/models, /v1/chat/completions.
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var port = 11434;
string[] models = [];
for (var i = 0; i < args.Length; i += 2)
{
    if (args[i] == "--port" && i + 1 < args.Length) port = int.Parse(args[i + 1]);
    else if (args[i] == "--models" && i + 1 < args.Length) models = args[i + 1].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    else { Console.Error.WriteLine("usage: OllamaStandIn [--port 11434] --models name[,name...]"); return 2; }
}

var started = DateTimeOffset.UtcNow;
var json = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Ollama stand-in listening on http://127.0.0.1:{port}/ with {string.Join(", ", models)}");
while (true)
{
    var context = await listener.GetContextAsync();
    _ = Task.Run(() => Handle(context));
}

async Task Handle(HttpListenerContext context)
{
    var (request, response) = (context.Request, context.Response);
    var status = 200;
    JsonNode? body;
    string? sse = null;
    try
    {
        var path = request.Url!.AbsolutePath.TrimEnd('/');
        var post = request.HttpMethod == "POST";
        if (!post && path == "/api/tags")
            body = new JsonObject { ["models"] = new JsonArray(models.Select(m => (JsonNode)new JsonObject
            {
                ["name"] = m, ["model"] = m, ["size"] = 0, ["digest"] = Digest(m), ["modified_at"] = started.ToString("O"),
            }).ToArray()) };
        else if (!post && path == "/v1/models")
            body = new JsonObject { ["object"] = "list", ["data"] = new JsonArray(models.Select(m => (JsonNode)new JsonObject
            {
                ["id"] = m, ["object"] = "model", ["created"] = started.ToUnixTimeSeconds(), ["owned_by"] = "library",
            }).ToArray()) };
        else if (post && path is "/api/chat" or "/v1/chat/completions")
        {
            var clock = Stopwatch.StartNew();
            using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
            var input = JsonNode.Parse(await reader.ReadToEndAsync())!;
            var openAi = path.StartsWith("/v1");
            var model = input["model"]?.GetValue<string>() ?? "";
            var known = models.FirstOrDefault(m => m.Equals(model, StringComparison.OrdinalIgnoreCase) || m.Equals(model + ":latest", StringComparison.OrdinalIgnoreCase));
            var load = clock.Elapsed;
            if (known is null)
            {
                status = 404;
                var error = $"model '{model}' not found";
                body = openAi ? new JsonObject { ["error"] = new JsonObject { ["message"] = error, ["type"] = "api_error" } } : new JsonObject { ["error"] = error };
            }
            else
            {
                var messages = (input["messages"] as JsonArray ?? throw new JsonException("messages must be an array."))
                    .Select(m => (Role: m?["role"]?.GetValue<string>() ?? "", Text: Text(m?["content"]))).ToList();
                var promptWords = messages.Sum(m => Words(m.Text));
                var lastUser = messages.LastOrDefault(m => m.Role == "user").Text ?? "";
                var promptEval = clock.Elapsed;
                var fence = Regex.Match(lastUser, "```[^\\n]*\\n(.*?)```", RegexOptions.Singleline);
                // The reply is never generated: it is the body of the first fenced code block in
                // the last user message, or else the model name followed by that message, unlike
                // Ollama, which runs the model.
                var answer = fence.Success ? fence.Groups[1].Value.TrimEnd('\n') : $"{known}: {lastUser}";
                var evalWords = Words(answer);
                var total = clock.Elapsed;
                // /api/chat ignores the stream field and always sends one JSON object, while
                // Ollama streams newline-delimited chunks unless stream is false.
                if (openAi)
                {
                    var id = $"chatcmpl-{Random.Shared.Next(1000)}";
                    var created = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    var message = new JsonObject { ["role"] = "assistant", ["content"] = answer };
                    body = new JsonObject
                    {
                        ["id"] = id, ["object"] = "chat.completion", ["created"] = created, ["model"] = known,
                        ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["message"] = message, ["finish_reason"] = "stop" }),
                        ["usage"] = new JsonObject { ["prompt_tokens"] = promptWords, ["completion_tokens"] = evalWords, ["total_tokens"] = promptWords + evalWords },
                    };
                    if (input["stream"]?.GetValue<bool>() == true)
                    {
                        var chunk = new JsonObject
                        {
                            ["id"] = id, ["object"] = "chat.completion.chunk", ["created"] = created, ["model"] = known,
                            ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["delta"] = message.DeepClone(), ["finish_reason"] = "stop" }),
                        };
                        // A streamed completion carries the whole answer in a single chunk before
                        // [DONE], rather than in many deltas.
                        sse = $"data: {chunk.ToJsonString(json)}\n\ndata: [DONE]\n\n";
                    }
                }
                else
                    body = new JsonObject
                    {
                        ["model"] = known, ["created_at"] = DateTimeOffset.UtcNow.ToString("O"),
                        ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = answer },
                        ["done_reason"] = "stop", ["done"] = true,
                        ["total_duration"] = Ns(total), ["load_duration"] = Ns(load),
                        ["prompt_eval_count"] = promptWords, ["prompt_eval_duration"] = Ns(promptEval - load),
                        ["eval_count"] = evalWords, ["eval_duration"] = Ns(total - promptEval),
                    };
            }
        }
        else
        {
            status = 404;
            body = new JsonObject { ["error"] = $"{request.HttpMethod} {path} not found" };
        }
    }
    catch (Exception exception)
    {
        status = 400;
        body = new JsonObject { ["error"] = exception.Message };
    }

    var bytes = Encoding.UTF8.GetBytes(sse ?? body.ToJsonString(json));
    response.StatusCode = status;
    response.ContentType = sse is null ? "application/json; charset=utf-8" : "text/event-stream";
    response.ContentLength64 = bytes.Length;
    await response.OutputStream.WriteAsync(bytes);
    response.Close();
}

static string Text(JsonNode? content) => content switch
{
    JsonArray parts => string.Concat(parts.Select(p => p?["text"]?.GetValue<string>())),
    JsonValue value => value.GetValue<string>(),
    _ => "",
};

// These are whitespace-separated words, which the stub reports as token counts; Ollama counts
// tokenizer tokens.
static int Words(string text) => text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;

static long Ns(TimeSpan elapsed) => elapsed.Ticks * 100;

// The digest hashes only the model name, not the model's data as in Ollama.
static string Digest(string name) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(name)));
