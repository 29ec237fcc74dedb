// Stands in for the ZalmeTro web/portal API (HTTP 80; Guest3 calls it pc.service.example and pc.portal.example):
// login against users.json, the PCs of pcs.json, play-time deduction, the end of a session and the charge page.
// Billing stays in force: every user starts with 0 minutes; only Credit (a test's own call) adds play time.
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;
using ZalmeTro.Guest.Network;

namespace StandIns;

public sealed class PortalStandIn
{
    sealed record User(int Id, string Email, string Password, string Name);

    static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    readonly List<User> _users = JsonSerializer.Deserialize<List<User>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "users.json")))!;
    readonly List<Pc> _pcs = Pc.Load();
    readonly ConcurrentDictionary<string, User> _sessions = new(); // token → user
    readonly ConcurrentDictionary<int, int> _minutes = new();      // user id → play time left

    public event Action<string, string?>? SessionEnded;   // (email, disconnect_reason)

    public void Credit(string email, int minutes) =>
        _minutes.AddOrUpdate(_users.Single(u => u.Email == email).Id, minutes, (_, left) => left + minutes);

    public async Task RunAsync()
    {
        var listener = new HttpListener();
        listener.Prefixes.Add("http://+:80/");
        listener.Start();
        Console.WriteLine("[Portal] Listening on HTTP 80");
        while (true)
        {
            var context = await listener.GetContextAsync();
            _ = Task.Run(() => ServeAsync(context));
        }
    }

    async Task ServeAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var path = request.Url!.AbsolutePath;
        Console.WriteLine($"[Portal] {request.HttpMethod} {path}");
        int status;
        object result;
        try
        {
            using var body = JsonDocument.Parse(request.HasEntityBody ? await new StreamReader(request.InputStream).ReadToEndAsync() : "{}");
            var bearer = _sessions.GetValueOrDefault(request.Headers["Authorization"]?.Replace("Bearer ", "") ?? "");
            var session = _sessions.GetValueOrDefault(Str(body, "session_token") ?? "");
            (status, result) = (request.HttpMethod, path) switch
            {
                ("POST", "/api/user/login") => Login(Str(body, "userId"), Str(body, "password")),
                ("GET", "/api/user/pcs") => bearer == null ? Unauthorized() : (200, new { success = true, pcList = _pcs.Select(ToPcInfo) }),
                ("GET", "/api/user/me") => bearer == null ? Unauthorized() : (200, new { success = true, user = Info(bearer) }),
                ("POST", "/api/user/deduct_time.php") => DeductTime(session, body.RootElement.GetProperty("deduct_minutes").GetInt32()),
                ("POST", "/api/user/disconnect_tcp.php") => Disconnect(session, Str(body, "disconnect_reason")),
                ("GET", "/charge.php") => (200, ChargePage),
                _ => (404, new { success = false, message = "Not found" })
            };
        }
        catch (Exception ex)
        {
            (status, result) = (400, new { success = false, message = ex.Message });
        }
        var bytes = Encoding.UTF8.GetBytes(result as string ?? JsonSerializer.Serialize(result, Web));
        context.Response.ContentType = result is string ? "text/html; charset=utf-8" : "application/json; charset=utf-8";
        context.Response.StatusCode = status;
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
    }

    (int, object) Login(string? email, string? password)
    {
        var user = _users.FirstOrDefault(u => u.Email == email && u.Password == password);
        if (user == null)
            return (401, new { success = false, message = "아이디 또는 비밀번호가 올바르지 않습니다." });
        var token = Guid.NewGuid().ToString("N");
        _sessions[token] = user;
        Console.WriteLine($"[Portal] {email} logged in, {Info(user).TimeBalance} min");
        return (200, new { success = true, token, userId = user.Email, message = "OK", user = Info(user) });
    }

    (int, object) DeductTime(User? user, int minutes)
    {
        if (user == null) return Unauthorized();
        var left = _minutes.AddOrUpdate(user.Id, 0, (_, m) => Math.Max(0, m - minutes));
        Console.WriteLine($"[Portal] {user.Email}: {minutes} min deducted, {left} min left");
        return (200, new { success = true, remaining_minutes = left, should_disconnect = left == 0 });
    }

    (int, object) Disconnect(User? user, string? reason)
    {
        if (user == null) return Unauthorized();
        Console.WriteLine($"[Portal] {user.Email} disconnected ({reason}), {Info(user).TimeBalance} min left");
        SessionEnded?.Invoke(user.Email, reason);
        return (200, new { success = true });
    }

    const string ChargePage = "<html><body><h1>시간 충전</h1><p>Play time is bought at the PC room counter; this stand-in takes no payments.</p></body></html>";

    static (int, object) Unauthorized() => (401, new { success = false, message = "Invalid session" });

    UserInfo Info(User user) => new() { Id = user.Id, Email = user.Email, Name = user.Name, TimeBalance = _minutes.GetValueOrDefault(user.Id) };

    static PcInfo ToPcInfo(Pc p) => new()
    {
        PcId = p.UniqueId.ToString(), PcName = p.Name, IpAddress = p.IpAddress, Port = p.Port, Location = $"{p.StoreName}, {p.Region}"
    };

    static string? Str(JsonDocument doc, string name) => doc.RootElement.TryGetProperty(name, out var value) ? value.GetString() : null;
}
