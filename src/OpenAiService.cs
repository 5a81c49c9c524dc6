/*
 * Posts notes to the OpenAI Responses endpoint and returns the reply text, chaining turns by
 * remembering each reply's id. AskAsync and TestConnectionAsync build a payload dictionary and
 * pass it to SendRequestAsync. SendRequestAsync turns failed statuses into readable messages
 * through GetFriendlyError and collects output_text parts through ExtractOutputText. The only
 * mutable state is _previousResponseId, which AskAsync replies set and send on the next call and
 * which ResetConversation clears. Dispose releases the HttpClient the instance owns.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace InvisibleNotesDemo;

public sealed class OpenAiService : IDisposable
{
    /// <summary>
    /// Re-read on every access, so OPENAI_BASE_URL can redirect requests. The trailing slash is
    /// trimmed first, so bases ending in /v1 or /v1/ both yield .../v1/responses.
    /// </summary>
    private static string Endpoint =>
        (Environment.GetEnvironmentVariable("OPENAI_BASE_URL") ?? "https://api.openai.com/v1").TrimEnd('/') + "/responses";
    private const string Model = "gpt-5.6-luna";

    private readonly HttpClient _httpClient;
    /// <summary>
    /// Id of the last remembered reply; null means the next AskAsync starts a fresh conversation.
    /// </summary>
    private string? _previousResponseId;

    public OpenAiService(string apiKey)
    {
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            throw new InvalidOperationException("Chiave API non configurata.");
        }

        _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(45)
        };

        // Trimming removes pasted whitespace from the key; setting it on the default headers sends
        // it with every request from this instance.
        _httpClient.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", apiKey.Trim());
    }

    public static async Task TestConnectionAsync(
        string apiKey,
        CancellationToken cancellationToken = default)
    {
        // A throwaway instance with rememberResponseId false leaves every conversation untouched.
        // Success just means no exception was thrown, although the reply must still contain some
        // text.
        using var service = new OpenAiService(apiKey);

        var payload = new Dictionary<string, object?>
        {
            ["model"] = Model,
            ["instructions"] = "Rispondi esclusivamente con OK.",
            ["input"] = "Test connessione Invisible Notes",
            ["reasoning"] = new { effort = "none" },
            ["max_output_tokens"] = 32
        };

        _ = await service.SendRequestAsync(
            payload,
            rememberResponseId: false,
            cancellationToken);
    }

    public async Task<string> AskAsync(
        string note,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(note))
        {
            throw new ArgumentException(
                "Scrivi qualcosa prima di inviare.",
                nameof(note));
        }

        var payload = new Dictionary<string, object?>
        {
            ["model"] = Model,
            ["instructions"] =
                "Sei l'assistente integrato in Invisible Notes. " +
                "L'utente ti invia appunti, idee, osservazioni o " +
                "informazioni mentre lavora o è in call. Rispondi in " +
                "italiano, in modo diretto e sintetico. Valuta ciò che " +
                "ha scritto, segnala eventuali problemi o punti deboli " +
                "e proponi un miglioramento concreto quando utile. Non " +
                "ripetere inutilmente l'appunto dell'utente.",
            ["input"] = note,
            ["reasoning"] = new { effort = "low" }
        };

        // Links this note to the previous reply, so the API treats the earlier exchange as
        // context.
        if (!string.IsNullOrWhiteSpace(_previousResponseId))
        {
            payload["previous_response_id"] = _previousResponseId;
        }

        return await SendRequestAsync(
            payload,
            rememberResponseId: true,
            cancellationToken);
    }

    private async Task<string> SendRequestAsync(
        Dictionary<string, object?> payload,
        bool rememberResponseId,
        CancellationToken cancellationToken)
    {
        var json = JsonSerializer.Serialize(payload);

        using var content = new StringContent(
            json,
            Encoding.UTF8,
            "application/json");

        using var response = await _httpClient.PostAsync(
            Endpoint,
            content,
            cancellationToken);

        // The body is read before the status check because error bodies carry the JSON that
        // GetFriendlyError searches.
        var responseBody = await response.Content.ReadAsStringAsync(
            cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(
                GetFriendlyError(response.StatusCode, responseBody));
        }

        using var responseDocument = JsonDocument.Parse(responseBody);
        var root = responseDocument.RootElement;

        // The id is stored before the text check, so a reply with no usable text still becomes the
        // chaining point.
        if (rememberResponseId &&
            root.TryGetProperty("id", out var idElement))
        {
            _previousResponseId = idElement.GetString();
        }

        var text = ExtractOutputText(root);

        if (string.IsNullOrWhiteSpace(text))
        {
            throw new InvalidOperationException(
                "OpenAI ha risposto, ma senza testo utilizzabile.");
        }

        return text.Trim();
    }

    private static string GetFriendlyError(
        HttpStatusCode statusCode,
        string responseBody)
    {
        string? apiMessage = null;

        // Any parse failure leaves apiMessage null, so a non-JSON error body falls back to the
        // generic status message.
        try
        {
            using var document = JsonDocument.Parse(responseBody);
            var root = document.RootElement;

            if (root.TryGetProperty("error", out var errorElement) &&
                errorElement.TryGetProperty("message", out var messageElement))
            {
                apiMessage = messageElement.GetString();
            }
        }
        catch
        {
            // Manteniamo il messaggio generico standard.
        }

        var normalized = apiMessage ?? string.Empty;

        // The guarded 429 arm must come before the plain one, or quota and billing errors would
        // get the rate-limit text. For example, a 429 mentioning "quota" gets the credit message,
        // and a 500 with no API message gives "Errore OpenAI (500)".
        return statusCode switch
        {
            HttpStatusCode.Unauthorized =>
                "La chiave API non è valida. Controlla di aver copiato " +
                "l'intera chiave e riprova.",

            HttpStatusCode.TooManyRequests when
                normalized.Contains(
                    "quota",
                    StringComparison.OrdinalIgnoreCase) ||
                normalized.Contains(
                    "billing",
                    StringComparison.OrdinalIgnoreCase) =>
                "L'account API non ha credito disponibile o ha raggiunto " +
                "un limite. Apri la sezione Fatturazione della piattaforma " +
                "OpenAI e controlla il saldo.",

            HttpStatusCode.TooManyRequests =>
                "OpenAI sta ricevendo troppe richieste. Attendi qualche " +
                "secondo e riprova.",

            _ =>
                string.IsNullOrWhiteSpace(apiMessage)
                    ? $"Errore OpenAI ({(int)statusCode}). Riprova tra poco."
                    : apiMessage
        };
    }

    public void ResetConversation()
    {
        _previousResponseId = null;
    }

    private static string ExtractOutputText(JsonElement root)
    {
        var parts = new List<string>();

        // A missing or non-array output yields an empty string, which SendRequestAsync reports as
        // a failure.
        if (!root.TryGetProperty("output", out var outputArray) ||
            outputArray.ValueKind != JsonValueKind.Array)
        {
            return string.Empty;
        }

        foreach (var outputItem in outputArray.EnumerateArray())
        {
            if (!outputItem.TryGetProperty("content", out var contentArray) ||
                contentArray.ValueKind != JsonValueKind.Array)
            {
                continue;
            }

            // Only parts typed output_text count, and blank texts are dropped.
            foreach (var contentItem in contentArray.EnumerateArray())
            {
                if (!contentItem.TryGetProperty("type", out var typeElement) ||
                    typeElement.GetString() != "output_text")
                {
                    continue;
                }

                if (contentItem.TryGetProperty("text", out var textElement))
                {
                    var text = textElement.GetString();

                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        parts.Add(text);
                    }
                }
            }
        }

        // Parts from all output items are joined with newlines; for example, "A" and "B" give "A",
        // a newline, then "B".
        return string.Join(Environment.NewLine, parts);
    }

    public void Dispose()
    {
        _httpClient.Dispose();
    }
}
