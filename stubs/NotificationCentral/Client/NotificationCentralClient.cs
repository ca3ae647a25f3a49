// Stands in for the maker's TelteFen.NotificationCentral library (no registry serves it): the client of the hosted service.
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelteFen.NotificationCentral.Client;

public sealed class NotificationCentralClientOptions
{
    public string BaseUrl { get; set; } = "";
    /// <summary>Sent as the bearer token.</summary>
    public string? LicenseToken { get; set; }
}

/// <summary>JSON over HTTP to the hosted service; any failure becomes a NotificationCentralException.</summary>
public sealed class NotificationCentralClient(HttpClient http, Func<NotificationCentralClientOptions> options)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };

    public async Task<IReadOnlyList<DestinationInfo>> ListDestinationsAsync(string? tenant = null, CancellationToken cancellationToken = default)
        => await CallAsync<List<DestinationInfo>>(HttpMethod.Get, "destinations", null, cancellationToken).ConfigureAwait(false) ?? [];

    public async Task<CreatedDestination> CreateDestinationAsync(CreateDestinationRequest request, CancellationToken cancellationToken = default)
        => await CallAsync<CreatedDestination>(HttpMethod.Post, "destinations", request, cancellationToken).ConfigureAwait(false)
           ?? throw new NotificationCentralException("empty_response", "The service sent no destination.", null, true);

    /// <summary>Null when the service does not know the id.</summary>
    public async Task<DestinationInfo?> GetDestinationAsync(Guid id, string? tenant = null, CancellationToken cancellationToken = default)
    {
        try { return await CallAsync<DestinationInfo>(HttpMethod.Get, "destinations/" + id, null, cancellationToken).ConfigureAwait(false); }
        catch (NotificationCentralException e) when (e.StatusCode == 404) { return null; }
    }

    public async Task<bool> DeleteDestinationAsync(Guid id, string? tenant = null, CancellationToken cancellationToken = default)
    {
        try { await CallAsync<JsonElement>(HttpMethod.Delete, "destinations/" + id, null, cancellationToken).ConfigureAwait(false); }
        catch (NotificationCentralException e) when (e.StatusCode == 404) { return false; }
        return true;
    }

    public async Task<TestResult> TestDestinationAsync(Guid id, string? tenant = null, CancellationToken cancellationToken = default)
        => await CallAsync<TestResult>(HttpMethod.Post, "destinations/" + id + "/test", null, cancellationToken).ConfigureAwait(false)
           ?? new TestResult("Transient", "The service sent no result.");

    public async Task<MailResult> SendMailAsync(MailRequest request, CancellationToken cancellationToken = default)
        => await CallAsync<MailResult>(HttpMethod.Post, "mail", request, cancellationToken).ConfigureAwait(false)
           ?? throw new NotificationCentralException("empty_response", "The service sent no result.", null, true);

    private async Task<T?> CallAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        var o = options();
        using var request = new HttpRequestMessage(method, o.BaseUrl.TrimEnd('/') + "/" + path);
        if (!string.IsNullOrEmpty(o.LicenseToken))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", o.LicenseToken);
        if (body is not null)
            request.Content = new StringContent(JsonSerializer.Serialize(body, Json), Encoding.UTF8, "application/json");
        string text;
        int code;
        try
        {
            using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
            code = (int)response.StatusCode;
            text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException)
        {
            throw new NotificationCentralException("service_unavailable", ex.Message, null, true);
        }
        if (code is >= 200 and < 300)
        {
            try { return text.Trim().Length == 0 ? default : JsonSerializer.Deserialize<T>(text, Json); }
            catch (JsonException) { throw new NotificationCentralException("bad_response", "The service's answer could not be read.", code, true); }
        }
        string? error = null, detail = null;
        try
        {
            using var doc = JsonDocument.Parse(text);
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                if (doc.RootElement.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String) error = e.GetString();
                if (doc.RootElement.TryGetProperty("detail", out var d) && d.ValueKind == JsonValueKind.String) detail = d.GetString();
            }
        }
        catch (JsonException) { }
        throw new NotificationCentralException(error ?? "http_" + code, detail, code, code is 408 or 429 or >= 500);
    }
}
