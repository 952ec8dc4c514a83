// Stand-in for Microsoft Graph and its sign-in service, not the real thing: an HTTP server on
// 127.0.0.1 that issues tokens by client credentials for the one client it was started with,
// accepts sendMail only with a token it issued, answers 413 past its size limit, and writes each
// accepted message, with its attachments, into an outbox folder.
using System.Net;
using System.Text;
using System.Text.Json;

namespace GraphStandIn;

public sealed class GraphServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _clientId;
    private readonly string _clientSecret;
    private readonly string _outbox;
    private readonly long _maxRequestBytes;
    private readonly HashSet<string> _tokens = new();

    public GraphServer(int port, string clientId, string clientSecret, string outbox, long maxRequestBytes = 4 * 1024 * 1024)
    {
        _clientId = clientId;
        _clientSecret = clientSecret;
        _outbox = outbox;
        _maxRequestBytes = maxRequestBytes;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        Task.Run(ServeAsync);
    }

    public static void Main(string[] args)
    {
        if (args.Length < 4)
        {
            Console.Error.WriteLine("usage: GraphStandIn.exe <port> <client id> <client secret> <outbox folder> [max request bytes]");
            Environment.Exit(2);
        }
        using GraphServer server = new(int.Parse(args[0]), args[1], args[2], args[3], args.Length > 4 ? long.Parse(args[4]) : 4 * 1024 * 1024);
        Console.WriteLine($"Listening on http://127.0.0.1:{args[0]}/, outbox {Path.GetFullPath(args[3])}; Ctrl+C ends.");
        Thread.Sleep(Timeout.Infinite);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
            try { Answer(context); }
            catch (Exception ex) { Reply(context.Response, 500, new { error = ex.Message }); }
        }
    }

    private void Answer(HttpListenerContext context)
    {
        HttpListenerRequest request = context.Request;
        string[] path = request.Url.AbsolutePath.Trim('/').Split('/');
        if (request.HttpMethod == "POST" && path.Length == 4 && path[1] == "oauth2" && path[3] == "token")
            Token(request, context.Response);
        else if (request.HttpMethod == "POST" && path.Length == 4 && path[0] == "v1.0" && path[1] == "users" && path[3] == "sendMail")
            SendMail(request, context.Response);
        else
            Reply(context.Response, 404, new { error = "no such endpoint" });
    }

    private void Token(HttpListenerRequest request, HttpListenerResponse response)
    {
        // A form body; System.Web's parser is not used, as loading it under Mono resets the process's configuration.
        Dictionary<string, string> form = ReadBody(request).Split('&').Select(field => field.Split(new[] { '=' }, 2))
            .GroupBy(pair => Decode(pair[0])).ToDictionary(g => g.Key, g => g.First().Length > 1 ? Decode(g.First()[1]) : "");
        string? Field(string name) => form.TryGetValue(name, out string? value) ? value : null;
        // The scope field is ignored here. Microsoft's v2.0 token endpoint requires one for client
        // credentials.
        if (Field("grant_type") != "client_credentials" || Field("client_id") != _clientId || Field("client_secret") != _clientSecret)
        {
            Reply(response, 401, new { error = "invalid_client", error_description = "unknown client or wrong secret" });
            return;
        }
        // Tokens here never expire, although the reply claims 3600 seconds. Microsoft's sign-in
        // service does expire them.
        string token = Guid.NewGuid().ToString("N");
        lock (_tokens)
            _tokens.Add(token);
        Reply(response, 200, new { token_type = "Bearer", expires_in = 3600, access_token = token });
    }

    private void SendMail(HttpListenerRequest request, HttpListenerResponse response)
    {
        string? authorization = request.Headers["Authorization"];
        bool known;
        lock (_tokens)
            known = authorization != null && authorization.StartsWith("Bearer ") && _tokens.Contains(authorization.Substring(7));
        if (!known)
        {
            Reply(response, 401, new { error = new { code = "InvalidAuthenticationToken" } });
            return;
        }
        // The body is read whole before answering, so the client hears the 413 rather than a reset.
        string body = ReadBody(request);
        if (Encoding.UTF8.GetByteCount(body) > _maxRequestBytes)
        {
            Reply(response, 413, new { error = new { code = "RequestEntityTooLarge" } });
            return;
        }
        using JsonDocument mail = JsonDocument.Parse(body);
        JsonElement message = mail.RootElement.GetProperty("message");
        // The user named in the path is never checked here, whereas Graph rejects an unknown user.
        string folder = Path.Combine(_outbox, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "message.json"), body);
        if (message.TryGetProperty("attachments", out JsonElement attachments))
        {
            foreach (JsonElement attachment in attachments.EnumerateArray())
                File.WriteAllBytes(Path.Combine(folder, Path.GetFileName(attachment.GetProperty("name").GetString()!)),
                    Convert.FromBase64String(attachment.GetProperty("contentBytes").GetString()!));
        }
        response.StatusCode = 202;
        response.Close();
    }

    private static string Decode(string text) => Uri.UnescapeDataString(text.Replace('+', ' '));

    private static string ReadBody(HttpListenerRequest request)
    {
        using StreamReader reader = new(request.InputStream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    private static void Reply(HttpListenerResponse response, int status, object body)
    {
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(body);
        response.StatusCode = status;
        response.ContentType = "application/json";
        response.OutputStream.Write(bytes, 0, bytes.Length);
        response.Close();
    }

    public void Dispose() => _listener.Close();
}
