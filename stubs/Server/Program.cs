// Stand-in for the provisioning server and the VPN gateway: the HTTP routes
// of the provisioning protocol on 127.0.0.1:8091, served from a policy file (the postures it
// receives are judged against the policy's posture_check), and the UDP echo that answers tunnel
// probes.
// Start: dotnet run --project stubs/Server [-- <policy file>]   (default: policy.json beside it)
using System.Text.Json.Nodes;
using Server;

var policies = new PolicyStore(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "policy.json"));
var sessions = new SessionTable();
using var probeEcho = new ProbeEcho();
probeEcho.Apply(policies.Current);
policies.Changed += probeEcho.Apply;

var builder = WebApplication.CreateSlimBuilder();
builder.WebHost.UseUrls((string)policies.Current.Root["listen"] ?? "http://127.0.0.1:8091");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();

app.Use(async (context, next) =>
{
    await next();
    Console.WriteLine($"{context.Request.Method} {context.Request.Path} -> {context.Response.StatusCode}");
});

app.MapGet("/v1/bootstrap", (HttpRequest request) =>
{
    var policy = policies.Current;
    var user = policy.UserByLoginToken(Bearer(request));
    if (user == null)
    {
        return Error(401, "invalidAuthToken", "Unknown login token");
    }
    var proxy = (string)policy.Root["proxy"];
    return proxy == null
        ? Error(404, "noProxy", "No proxy is assigned")
        : Results.Json(new JsonObject { ["proxy"] = proxy, ["tenant_id"] = TenantId(policy) });
});

app.MapPost("/{v}/register", async (HttpRequest request) =>
{
    var policy = policies.Current;
    var user = policy.UserByLoginToken(Bearer(request));
    if (user == null)
    {
        return Error(401, "invalidAuthToken", "Unknown login token");
    }
    if ((bool?)user["access_forbidden"] == true)
    {
        return Error(403, "noPolicy", "No policy for this user");
    }
    var body = await ReadJson(request);
    var publicKey = (string)body?["wireguard"]?["public_key"];
    if (!IsPublicKey(publicKey))
    {
        return Error(422, "invalidPublicKey", "The public key is not a base64 key of 32 bytes");
    }
    var session = sessions.Register((string)user["user_id"], publicKey, policy, out var error);
    if (session == null)
    {
        return error == "publicKeyInUse"
            ? Error(422, error, "The public key belongs to another user")
            : Error(503, error, "No client address is free");
    }
    session.Posture = body["posture_details"]?.DeepClone();
    return Results.Json(new JsonObject
    {
        ["session_token"] = session.Token,
        ["user_id"] = session.UserId,
        ["tenant_id"] = TenantId(policy),
        ["config"] = ConfigFor(policy, session, out _),
    });
});

app.MapGet("/{v}/config", (HttpRequest request, HttpResponse response) =>
{
    var policy = policies.Current;
    var (session, failure) = LiveSession(policy, request);
    if (session == null)
    {
        return failure;
    }
    if (session.LeaseExpiry <= DateTime.UtcNow)
    {
        return Error(422, "leaseExpired", "The client address lease has expired");
    }
    var config = ConfigFor(policy, session, out var etag);
    response.Headers.ETag = etag;
    return request.Headers.IfNoneMatch.ToString() == etag ? Results.StatusCode(304) : Results.Json(config);
});

app.MapPost("/v1/ip/renew", async (HttpRequest request) =>
{
    var policy = policies.Current;
    var (session, failure) = LiveSession(policy, request);
    if (session == null)
    {
        return failure;
    }
    var clientIp = (string)(await ReadJson(request))?["client_ip"];
    return sessions.Renew(session, clientIp, policy, out var error)
        ? Lease(session)
        : error == "notIPOwner"
            ? Error(403, error, $"{clientIp} is not leased to this session")
            : Error(422, error, "The client address lease has expired");
});

app.MapPost("/v1/ip/allocate", (HttpRequest request) =>
{
    var policy = policies.Current;
    var (session, failure) = LiveSession(policy, request);
    if (session == null)
    {
        return failure;
    }
    return sessions.Allocate(session, policy) ? Lease(session) : Error(503, "noAddressFree", "No client address is free");
});

app.MapPost("/v1/posture", async (HttpRequest request) =>
{
    var (session, failure) = LiveSession(policies.Current, request);
    if (session == null)
    {
        return failure;
    }
    session.Posture = (await ReadJson(request))?["posture_details"]?.DeepClone();
    Console.WriteLine($"posture of {session.UserId}: {session.Posture?.ToJsonString()}");
    return Results.Ok();
});

app.MapPost("/v1/events", async (HttpRequest request) =>
{
    var policy = policies.Current;
    var (session, failure) = LiveSession(policy, request);
    if (session == null)
    {
        return failure;
    }
    if ((bool?)policy.Root["events_enabled"] == false)
    {
        return Error(404, "eventsDisabled", "Client events are not collected");
    }
    var events = (await ReadJson(request))?["events"]?.AsArray() ?? [];
    if (events.Count > ((int?)policy.Root["max_events_per_request"] ?? int.MaxValue))
    {
        return Error(413, "tooManyEvents", $"At most {policy.Root["max_events_per_request"]} events per request");
    }
    foreach (var clientEvent in events)
    {
        Console.WriteLine($"event of {session.UserId}: {clientEvent.ToJsonString()}");
    }
    return Results.Ok();
});

app.MapPost("/v1/logout", (HttpRequest request) =>
{
    var (session, failure) = LiveSession(policies.Current, request);
    if (session == null)
    {
        return failure;
    }
    sessions.Remove(session);
    return Results.Ok();
});

app.MapGet("/v2/apps", (HttpRequest request) =>
{
    var policy = policies.Current;
    var (session, failure) = LiveSession(policy, request);
    if (session == null)
    {
        return failure;
    }
    var apps = new JsonArray();
    foreach (var app in policy.Apps)
    {
        var logo = policy.Logo(app);
        apps.Add(new JsonObject
        {
            ["id"] = (string)app["id"],
            ["name"] = (string)app["name"],
            ["description"] = (string)app["description"],
            ["logo_hash"] = logo == null ? null : Policy.Hash(logo),
            ["posture"] = app["posture"]?.DeepClone() ?? new JsonArray(),
        });
    }
    return Results.Json(apps);
});

app.MapPost("/v2/apps/icons", async (HttpRequest request) =>
{
    var policy = policies.Current;
    var (session, failure) = LiveSession(policy, request);
    if (session == null)
    {
        return failure;
    }
    var icons = new JsonArray();
    foreach (var id in (await ReadJson(request))?["app_ids"]?.AsArray().Select(i => (string)i) ?? [])
    {
        var app = policy.Apps.FirstOrDefault(a => (string)a["id"] == id);
        var logo = app == null ? null : policy.Logo(app);
        icons.Add(new JsonObject
        {
            ["id"] = id,
            ["logo_fetch_failed"] = logo == null,
            ["logo_hash"] = logo == null ? null : Policy.Hash(logo),
            ["logo"] = logo == null ? null : Convert.ToBase64String(logo),
        });
    }
    return Results.Json(icons);
});

app.Run();

static string Bearer(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ") ? header["Bearer ".Length..] : null;
}

static async Task<JsonNode> ReadJson(HttpRequest request)
{
    try
    {
        return await JsonNode.ParseAsync(request.Body);
    }
    catch (System.Text.Json.JsonException)
    {
        return null;
    }
}

static IResult Error(int status, string code, string message) =>
    Results.Json(new JsonObject { ["code"] = code, ["message"] = message, ["details"] = null }, statusCode: status);

static ulong TenantId(Policy policy) => (ulong?)policy.Root["tenant_id"] ?? 0;

static bool IsPublicKey(string key)
{
    var bytes = new byte[32];
    return key != null && Convert.TryFromBase64String(key, bytes, out var length) && length == 32;
}

static IResult Lease(Session session) =>
    Results.Json(new JsonObject { ["client_ip"] = session.ClientIp, ["client_ip_expiry"] = session.LeaseExpiry });

// The session of the Bearer token, or the answer for a token that names none that is live, or
// whose user the policy no longer allows.
(Session, IResult) LiveSession(Policy policy, HttpRequest request)
{
    var session = sessions.Find(Bearer(request));
    if (session == null)
    {
        return (null, Error(401, "invalidSessionToken", "Unknown session"));
    }
    if (session.SessionExpiry <= DateTime.UtcNow)
    {
        sessions.Remove(session);
        return (null, Error(401, "sessionExpired", "The session has expired"));
    }
    var user = policy.UserById(session.UserId);
    if (user == null)
    {
        return (null, Error(401, "invalidUser", "The user is no longer in the policy"));
    }
    return (bool?)user["access_forbidden"] == true ? (null, Error(403, "noPolicy", "No policy for this user")) : (session, null);
}

// The policy's configuration for one session. The ETag covers all of it except the lease
// expiry, which moves with every renewal that the client learns of by itself.
static JsonObject ConfigFor(Policy policy, Session session, out string etag)
{
    var config = policy.Config.DeepClone().AsObject();
    config["client_ip"] = session.ClientIp;
    config["session_expiry"] = session.SessionExpiry;
    if (config["posture_check"] is JsonArray checks)
    {
        config["posture_status"] = PostureStatus(checks, session.Posture);
    }
    etag = $"\"{Policy.Hash(System.Text.Encoding.UTF8.GetBytes(config.ToJsonString()))[..16]}\"";
    config["client_ip_expiry"] = session.LeaseExpiry;
    return config;
}

// The judgement of the session's last posture against the policy's posture_check: a check of a
// device setting that is not enabled fails with the error type that the client shows. Types
// without such a setting pass.
static JsonObject PostureStatus(JsonArray checks, JsonNode posture)
{
    var postures = new JsonArray();
    foreach (var type in checks.Select(c => (string)c?["type"]))
    {
        var (field, errorType) = type switch
        {
            "anti_virus" => ("anti_virus", "antivirus_disabled"),
            "firewall" => ("firewall", "firewall_disabled"),
            "full_disk_encryption" => ("full_disk_Encryption", "disk_not_encrypted"),
            "detect_crowdstrike" => ("detect_crowdstrike", "crowdstrike_agent_not_detected"),
            _ => (null, null),
        };
        var errors = new JsonArray();
        if (field != null && (bool?)posture?[field]?["enabled"] != true)
        {
            errors.Add(new JsonObject { ["error_type"] = errorType, ["message"] = $"{type} is not enabled" });
        }
        postures.Add(new JsonObject { ["posture_type"] = type, ["errors"] = errors });
    }
    return new JsonObject { ["posture_check_failed"] = postures.Any(p => p["errors"].AsArray().Count > 0), ["postures"] = postures };
}
