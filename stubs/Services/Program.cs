// Stand-in for the outside services that Middleware.Common calls and that can't be reached here: OpenWeatherMap's
// weather API, Twilio's message API and Mailgun's message API. Everything listens on 127.0.0.1 only:
//   dotnet ServicesStandIn.dll <http port> <https port> <proxy port> <certificate.pem> <key.pem> <ca.crl>
// http port: GET /weather?zip=<postal code>,<country> or ?id=<city id> (with appid) answers from the query it gets, as
//   no weather is known here; GET /messages lists the SMS and mails received; GET /ca.crl serves the revocation list
//   of the setup's CA, which the certificate names.
// proxy port: an HTTPS proxy, reached through HTTPS_PROXY, that tunnels CONNECT to api.twilio.com and api.mailgun.net
//   to the https port, which presents the given certificate (from the setup's own CA) and answers as those services
//   do: POST /2010-04-01/Accounts/{sid}/Messages.json (Twilio) and POST /v3/{domain}/messages (Mailgun).
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;

int httpPort = int.Parse(args[0], CultureInfo.InvariantCulture);
int httpsPort = int.Parse(args[1], CultureInfo.InvariantCulture);
int proxyPort = int.Parse(args[2], CultureInfo.InvariantCulture);
string[] tunnelledHosts = { "api.twilio.com", "api.mailgun.net" };
ConcurrentQueue<Dictionary<string, string?>> messages = new ConcurrentQueue<Dictionary<string, string?>>();

WebApplicationBuilder builder = WebApplication.CreateBuilder();
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.Listen(IPAddress.Loopback, httpPort);
    kestrel.Listen(IPAddress.Loopback, httpsPort, listen => listen.UseHttps(X509Certificate2.CreateFromPemFile(args[3], args[4])));
});
WebApplication app = builder.Build();

string? BasicUser(HttpRequest request)
{
    string header = request.Headers.Authorization.ToString();
    return header.StartsWith("Basic ") ? Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6))).Split(':')[0] : null;
}

app.MapGet("/weather", (string? zip, int? id, string? units, string? appid) =>
{
    if (string.IsNullOrEmpty(appid))
    {
        return Results.Json(new { cod = 401, message = "Invalid API key." }, statusCode: 401);
    }

    if (zip == null && id == null)
    {
        return Results.Json(new { cod = "400", message = "Nothing to geocode" }, statusCode: 400);
    }

    string[] place = (zip ?? string.Empty).Split(',');
    return Results.Json(new { id = id ?? 0, name = zip == null ? "City " + id : place[0], sys = new { country = place.Length > 1 ? place[1].ToUpperInvariant() : null }, units, cod = 200 });
});

app.MapGet("/messages", () => messages);

app.MapGet("/ca.crl", () => Results.File(args[5], "application/pkix-crl"));

app.MapPost("/2010-04-01/Accounts/{accountSid}/Messages.json", async (string accountSid, HttpRequest request) =>
{
    if (BasicUser(request) != accountSid)
    {
        return Results.Json(new { code = 20003, message = "Authenticate", status = 401 }, statusCode: 401);
    }

    IFormCollection form = await request.ReadFormAsync();
    if (string.IsNullOrEmpty(form["To"]) || string.IsNullOrEmpty(form["Body"]))
    {
        return Results.Json(new { code = 21604, message = "A 'To' phone number and a 'Body' are required.", status = 400 }, statusCode: 400);
    }

    string sid = "SM" + Guid.NewGuid().ToString("N");
    messages.Enqueue(new Dictionary<string, string?> { ["service"] = "twilio", ["sid"] = sid, ["to"] = form["To"], ["from"] = form["From"], ["body"] = form["Body"] });
    return Results.Json(new { sid, account_sid = accountSid, to = form["To"].ToString(), from = form["From"].ToString(), body = form["Body"].ToString(), status = "queued", direction = "outbound-api", api_version = "2010-04-01", num_segments = "1" }, statusCode: 201);
});

app.MapPost("/v3/{domain}/messages", async (string domain, HttpRequest request) =>
{
    if (BasicUser(request) != "api")
    {
        return Results.Text("Forbidden", statusCode: 401);
    }

    IFormCollection form = await request.ReadFormAsync();
    foreach (string field in new[] { "from", "to", "subject" })
    {
        if (string.IsNullOrEmpty(form[field]))
        {
            return Results.Json(new { message = $"'{field}' parameter is missing" }, statusCode: 400);
        }
    }

    string id = $"<{Guid.NewGuid():N}@{domain}>";
    messages.Enqueue(new Dictionary<string, string?> { ["service"] = "mailgun", ["id"] = id, ["to"] = form["to"], ["from"] = form["from"], ["subject"] = form["subject"], ["text"] = form["text"], ["html"] = form["html"] });
    return Results.Json(new { id, message = "Queued. Thank you." });
});

TcpListener proxy = new TcpListener(IPAddress.Loopback, proxyPort);
proxy.Start();
_ = Task.Run(async () =>
{
    while (true)
    {
        _ = Tunnel(await proxy.AcceptTcpClientAsync());
    }
});

app.Run();

async Task Tunnel(TcpClient client)
{
    using (client)
    {
        NetworkStream stream = client.GetStream();
        StringBuilder head = new StringBuilder();
        byte[] one = new byte[1];
        while (!head.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(one) == 1)
        {
            head.Append((char)one[0]);
        }

        string[] requestLine = head.ToString().Split(' ');
        if (requestLine[0] != "CONNECT" || requestLine.Length < 2 || !tunnelledHosts.Contains(requestLine[1].Split(':')[0]))
        {
            await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\n\r\n"));
            return;
        }

        using TcpClient upstream = new TcpClient();
        await upstream.ConnectAsync(IPAddress.Loopback, httpsPort);
        await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));
        NetworkStream upstreamStream = upstream.GetStream();
        await Task.WhenAny(stream.CopyToAsync(upstreamStream), upstreamStream.CopyToAsync(stream));
    }
}
