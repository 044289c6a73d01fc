// Stand-in for the maker's middleware server, which commands the machines and is not rebuilt here. It serves the
// web API that Middleware.WebService.Client calls, on 127.0.0.1 only, keeps what each machine sends in memory, and
// lets a test or a person do what the FMS would.
//   dotnet MiddlewareStandIn.dll <port> <username> <password> [clock offset in minutes]
// Every request needs the user name and password (HTTP Basic). Machine API:
//   GET api/ping; POST api/machines/{id}/heartbeat (answers the server's UTC time and the command queued, once),
//   POST api/machines/{id}/metadata, .../sales, .../messages;
//   GET api/machines/{id}/datafiles?filename=NAME, GET .../datafiles/{guid}, POST .../datafiles?filename=NAME (upload),
//   POST .../datafiles/{guid}/append.
// FMS: POST fms/machines/{id}/commands/{command} (queues a command), PUT fms/machines/{id}/datafiles/{filename} (puts a
//   file, e.g. CafeCurveSettings.json), GET fms/machines/{id} (what the machine sent).
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Middleware.DataModel.DTO.v2;

string credentials = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(args[1] + ":" + args[2]));
double clockOffsetMinutes = args.Length > 3 ? double.Parse(args[3], CultureInfo.InvariantCulture) : 0;
ConcurrentDictionary<string, Machine> machines = new ConcurrentDictionary<string, Machine>();

WebApplicationBuilder builder = WebApplication.CreateBuilder();
builder.WebHost.UseUrls("http://127.0.0.1:" + int.Parse(args[0], CultureInfo.InvariantCulture));
WebApplication app = builder.Build();

app.Use(async (context, next) =>
{
    if (context.Request.Headers.Authorization != credentials)
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }

    await next();
});

Machine Get(string id) => machines.GetOrAdd(id, _ => new Machine());

app.MapGet("/api/ping", () => Results.Ok());

app.MapPost("/api/machines/{id}/heartbeat", (string id) =>
{
    Machine machine = Get(id);
    Interlocked.Increment(ref machine.Heartbeats);
    string? payload = machine.Commands.TryDequeue(out string? command) ? JsonSerializer.Serialize(new { Command = command }) : null;
    return Results.Json(new { ServerTime = DateTime.UtcNow.AddMinutes(clockOffsetMinutes), Payload = payload });
});

app.MapPost("/api/machines/{id}/metadata", (string id, JsonElement body) => Get(id).Metadata.Enqueue(body));
app.MapPost("/api/machines/{id}/sales", (string id, JsonElement body) => Get(id).Sales.Enqueue(body));
app.MapPost("/api/machines/{id}/messages", (string id, JsonElement body) => Get(id).Messages.Enqueue(body));

app.MapGet("/api/machines/{id}/datafiles", (string id, string filename) =>
{
    List<DataFileMetadataDTO> files = Get(id).Files.Values.Where(x => x.Filename == filename).Select(x => x.Metadata()).ToList();
    return files.Count > 0 ? files : new List<DataFileMetadataDTO> { new DataFileMetadataDTO { Filename = filename } };
});

app.MapGet("/api/machines/{id}/datafiles/{guid:guid}", (string id, Guid guid) =>
    Get(id).Files.TryGetValue(guid, out DataFile? file) ? Results.Bytes(file.Content) : Results.NotFound());

app.MapPost("/api/machines/{id}/datafiles", async (string id, string filename, HttpRequest request) =>
    Get(id).Put(filename, await ReadBody(request)).Metadata());

app.MapPost("/api/machines/{id}/datafiles/{guid:guid}/append", async (string id, Guid guid, HttpRequest request) =>
{
    if (!Get(id).Files.TryGetValue(guid, out DataFile? file))
    {
        return Results.NotFound();
    }

    byte[] data = await ReadBody(request);
    lock (file)
    {
        file.Content = file.Content.Concat(data).ToArray();
        file.LastUpdated = DateTime.UtcNow;
    }

    return Results.Ok();
});

app.MapPost("/fms/machines/{id}/commands/{command}", (string id, string command) => Get(id).Commands.Enqueue(command));

app.MapPut("/fms/machines/{id}/datafiles/{filename}", async (string id, string filename, HttpRequest request) =>
    Get(id).Put(filename, await ReadBody(request)).Metadata());

app.MapGet("/fms/machines/{id}", (string id) =>
{
    Machine machine = Get(id);
    return new
    {
        machine.Heartbeats,
        machine.Metadata,
        machine.Sales,
        machine.Messages,
        Files = machine.Files.Values.Select(x => new { x.DataFileGuid, x.Filename, x.LastUpdated, Content = Encoding.UTF8.GetString(x.Content) })
    };
});

app.Run();

static async Task<byte[]> ReadBody(HttpRequest request)
{
    using MemoryStream body = new MemoryStream();
    await request.Body.CopyToAsync(body);
    return body.ToArray();
}

class Machine
{
    public int Heartbeats;
    public ConcurrentQueue<string> Commands { get; } = new ConcurrentQueue<string>();
    public ConcurrentQueue<JsonElement> Metadata { get; } = new ConcurrentQueue<JsonElement>();
    public ConcurrentQueue<JsonElement> Sales { get; } = new ConcurrentQueue<JsonElement>();
    public ConcurrentQueue<JsonElement> Messages { get; } = new ConcurrentQueue<JsonElement>();
    public ConcurrentDictionary<Guid, DataFile> Files { get; } = new ConcurrentDictionary<Guid, DataFile>();

    /// <summary>Stores a file, replacing the machine's file of that name.</summary>
    public DataFile Put(string filename, byte[] content)
    {
        lock (Files)
        {
            DataFile file = Files.Values.FirstOrDefault(x => x.Filename == filename) ?? new DataFile { DataFileGuid = Guid.NewGuid(), Filename = filename };
            file.Content = content;
            file.LastUpdated = DateTime.UtcNow;
            Files[file.DataFileGuid] = file;
            return file;
        }
    }
}

class DataFile
{
    public Guid DataFileGuid { get; set; }
    public string Filename { get; set; } = string.Empty;
    public DateTime LastUpdated { get; set; }
    public byte[] Content { get; set; } = Array.Empty<byte>();

    public DataFileMetadataDTO Metadata() => new DataFileMetadataDTO { DataFileGuid = DataFileGuid, Filename = Filename, LastUpdated = LastUpdated };
}
