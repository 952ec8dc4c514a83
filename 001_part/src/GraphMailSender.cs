using System.Configuration;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using TaldaDor.Core.Envelope;
using TaldaDor.Core.Model;
using TaldaDor.Core.Report;
using TaldaDor.Core.Send;

/// <summary>
/// Mails the report through Microsoft Graph (client credentials, then <c>sendMail</c>), with the
/// relay settings of the program's configuration. Every answer comes back as a <see cref="SendOutcome"/>.
/// </summary>
internal static class GraphMailSender
{
    /// <summary>The relay settings; the shipped configuration leaves the first five empty.</summary>
    internal sealed record Configuration(
        string TenantId,
        string ClientId,
        string ClientSecret,
        string SenderMailbox,
        string Recipient,
        string TokenBaseUrl,
        string GraphBaseUrl)
    {
        /// <summary>
        /// Only these five decide; the two base URLs are not part of the check.
        /// </summary>
        public bool IsConfigured =>
            new[] { TenantId, ClientId, ClientSecret, SenderMailbox, Recipient }.All(v => !string.IsNullOrWhiteSpace(v));
    }

    public static Configuration LoadConfiguration() => new(
        Setting("Graph.TenantId"),
        Setting("Graph.ClientId"),
        Setting("Graph.ClientSecret"),
        Setting("Graph.SenderMailbox"),
        Setting("Graph.Recipient"),
        Setting("Graph.TokenBaseUrl"),
        Setting("Graph.BaseUrl"));

    /// <summary>The job's disposition page is this address followed by the job id.</summary>
    public static string DispositionBaseUrl() => Setting("DispositionBaseUrl");

    /// <summary>
    /// Saves the report first, so every failure can say it was saved, then mails it: the text
    /// report as the body, the HTML and JSON reports attached. Cancelling <paramref name="ct"/>
    /// throws <see cref="OperationCanceledException"/>.
    /// </summary>
    public static async Task<SendOutcome> SendAsync(Snapshot snapshot, AccountKey accountKey, SendSettings2 settings, CancellationToken ct)
    {
        // The envelope is set before saving so that the saved files carry the job details.
        snapshot.Envelope = new ReportEnvelope
        {
            JobId = settings.Id,
            CoveringAction = settings.CoveringAction,
            DeployMethod = settings.DeployMethod,
            CoveringReachable = settings.CoveringReachable
        };
        // Save returns a path without an extension; the attachments are read from that path plus
        // ".html" and ".json".
        string saved = ReportSaver.Save(snapshot);

        Configuration config = LoadConfiguration();
        // When the relay is not configured, the report has already been saved and stays on disk.
        if (!config.IsConfigured)
            return SendOutcome.Fail(SendFailureKind.NotConfigured);

        using HttpClient http = new() { Timeout = TimeSpan.FromSeconds(60) };
        // The 60-second timeout applies to each request, and its expiry surfaces as
        // OperationCanceledException without ct being cancelled. The token comes from
        // TokenBaseUrl/{tenant}/oauth2/v2.0/token with the client-credentials grant, and its scope
        // is the Graph base plus "/.default". The body is read before the status check so that a
        // failed answer can be passed on.
        try
        {
            using HttpResponseMessage tokenResponse = await http.PostAsync(
                $"{config.TokenBaseUrl.TrimEnd('/')}/{Uri.EscapeDataString(config.TenantId)}/oauth2/v2.0/token",
                new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["client_id"] = config.ClientId,
                    ["client_secret"] = config.ClientSecret,
                    ["scope"] = config.GraphBaseUrl.TrimEnd('/') + "/.default",
                    ["grant_type"] = "client_credentials"
                }),
                ct);
            string tokenBody = await tokenResponse.Content.ReadAsStringAsync();
            if (!tokenResponse.IsSuccessStatusCode)
                return SendOutcome.FromTokenStatus((int)tokenResponse.StatusCode, tokenBody);
            string? token;
            using (JsonDocument tokenJson = JsonDocument.Parse(tokenBody))
                token = tokenJson.RootElement.GetProperty("access_token").GetString();

            // The subject uses AccountKey.ToString, for example "PC Checkup report: PC1 (user1)".
            // With saveToSentItems false, the sender's mailbox keeps no copy.
            var mail = new
            {
                message = new
                {
                    subject = "PC Checkup report: " + accountKey,
                    body = new { contentType = "Text", content = ReportTextRenderer.Render(snapshot) },
                    toRecipients = new[] { new { emailAddress = new { address = config.Recipient } } },
                    attachments = new[] { Attachment(saved + ".html", "text/html"), Attachment(saved + ".json", "application/json") }
                },
                saveToSentItems = false
            };
            using HttpRequestMessage request = new(HttpMethod.Post,
                $"{config.GraphBaseUrl.TrimEnd('/')}/v1.0/users/{Uri.EscapeDataString(config.SenderMailbox)}/sendMail")
            {
                Content = new StringContent(JsonSerializer.Serialize(mail), Encoding.UTF8, "application/json")
            };
            // The token may be null if the JSON holds a null access_token; the request is then
            // sent with no usable token.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using HttpResponseMessage sendResponse = await http.SendAsync(request, ct);
            return SendOutcome.FromSendMailStatus((int)sendResponse.StatusCode, await sendResponse.Content.ReadAsStringAsync());
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // HttpClient's own timeout, not the window closing.
            return SendOutcome.Fail(SendFailureKind.Timeout);
        }
        catch (HttpRequestException ex)
        {
            // The inner exception's message comes first, with the outer one as the fallback.
            return SendOutcome.Fail(SendFailureKind.NoNetwork, ex.InnerException?.Message ?? ex.Message);
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            // The sign-in service answered 2xx without a token.
            return SendOutcome.Fail(SendFailureKind.Other, ex.Message);
        }
    }

    /// <summary>
    /// The whole file is read into memory and base64-encoded, which grows it by about a third: 3 MB
    /// becomes 4 MB.
    /// </summary>
    private static Dictionary<string, string> Attachment(string path, string contentType) => new()
    {
        ["@odata.type"] = "#microsoft.graph.fileAttachment",
        ["name"] = Path.GetFileName(path),
        ["contentType"] = contentType,
        ["contentBytes"] = Convert.ToBase64String(File.ReadAllBytes(path))
    };

    /// <summary>
    /// A missing setting reads as "", which IsConfigured treats as unset.
    /// </summary>
    private static string Setting(string name) => ConfigurationManager.AppSettings[name] ?? "";
}
