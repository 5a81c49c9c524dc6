// Stand-in for the two servers that can't be had here, for tries and tests, not the real services:
// OpenAI's Responses endpoint at {address}v1/responses, answering from the request itself, and the
// licence server at {address}license/, which refuses every licence.
// Start: dotnet run --project stubs -- http://127.0.0.1:5080/ <the stand-in's own API key>
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using InvisibleNotesDemo;

using var listener = StubServer.Start(args[0], args[1]);
Console.WriteLine($"Stand-in in ascolto su {args[0]}");
await Task.Delay(Timeout.Infinite);

public static class StubServer
{
    public static HttpListener Start(string address, string apiKey)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(address);
        listener.Start();

        // Requests are answered one at a time until the listener is stopped.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                Answer(await listener.GetContextAsync(), apiKey);
            }
        });

        return listener;
    }

    private static void Answer(HttpListenerContext context, string apiKey)
    {
        var request = context.Request;
        var (status, body) = (request.HttpMethod, request.Url!.AbsolutePath) switch
        {
            ("POST", "/v1/responses") => Respond(request, apiKey),
            ("POST", "/license/activate" or "/license/validate" or "/license/deactivate") => (403,
                new LicenseServerResponse(
                    false,
                    null,
                    "Il server delle licenze sostitutivo rifiuta ogni licenza.",
                    "license_refused",
                    null)),
            _ => (404, Error("Unknown path: " + request.Url.AbsolutePath))
        };

        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write(JsonSerializer.SerializeToUtf8Bytes(body));
        context.Response.Close();
    }

    private static (int, object) Respond(HttpListenerRequest request, string apiKey)
    {
        if (request.Headers["Authorization"] != "Bearer " + apiKey)
        {
            return (401, Error("Incorrect API key provided."));
        }

        var payload = JsonNode.Parse(request.InputStream);
        var input = (string?)payload?["input"];
        if (string.IsNullOrWhiteSpace(input))
        {
            return (400, Error("Missing required parameter: 'input'."));
        }

        var previous = (string?)payload!["previous_response_id"];
        var text = $"Appunto ricevuto ({input.Length} caratteri): {input}" +
            (previous is null ? "" : $" [segue {previous}]");

        return (200, new
        {
            id = "resp_" + Guid.NewGuid().ToString("N"),
            output = new[]
            {
                new { type = "message", content = new[] { new { type = "output_text", text } } }
            }
        });
    }

    private static object Error(string message)
    {
        return new { error = new { message } };
    }
}
