using ZalmeTro.Guest.Network;
using ZalmeTro.Shared.Gateway;

namespace ZalmeTro.Tests;

[Collection("StandIns")]
public class GatewayTests(StandInsFixture servers)
{
    const string Host = "gateway.service.example";
    const int Port = 17885;
    static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

    static async Task<GatewayManager> Guest(string? email = null)
    {
        var manager = new GatewayManager();
        Assert.True(email == null ? await manager.ConnectAnonymousAsync(Host, Port) : await manager.ConnectAndRegisterAsync(Host, Port, email));
        return manager;
    }

    // A PC of stubs/Servers/pcs.json registering itself (UniqueId 1001, franchise F100).
    static async Task<GatewayClient> Pc()
    {
        var pc = new GatewayClient();
        var registered = new TaskCompletionSource<long>();
        pc.OnUniqueIdReceived += id => registered.TrySetResult(id);
        Assert.True(await pc.ConnectAsync(Host, Port));
        pc.RegisterDevice(new DeviceInfo { DeviceId = "PC-SEOUL-01", LoginId = "pc", LoginNum = 1, InsideIp = "127.0.0.1", Mac = "0A0000000001", Version = "1.0" });
        await registered.Task.WaitAsync(Wait);
        return pc;
    }

    static async Task<string> Login(string email)
    {
        using var api = new WebApiClient("http://pc.service.example");
        return (await api.LoginAsync(email, email.Split('@')[0] + "pw")).Token!;
    }

    [Fact]
    public async Task Register_named_and_anonymous_gets_a_UniqueId_and_the_public_ip()
    {
        using var named = await Guest("player1@pc.example");
        using var anonymous = await Guest();
        Assert.True(named.UniqueId > 0 && anonymous.UniqueId > 0 && named.UniqueId != anonymous.UniqueId);
        Assert.Equal(("127.0.0.1", "127.0.0.1"), (named.PublicIp, anonymous.PublicIp));
    }

    [Fact]
    public async Task Server_list_shows_the_pcs_and_which_are_online()
    {
        using var pc = await Pc();
        using var guest = await Guest("player1@pc.example");
        var list = new TaskCompletionSource<List<ServerInfo>>();
        guest.OnServerListReceived += servers => list.TrySetResult(servers);
        guest.RequestServerList("player1@pc.example", await Login("player1@pc.example"));
        var servers = await list.Task.WaitAsync(Wait);
        Assert.Equal(3, servers.Count);
        Assert.Equal(("online", "127.0.0.1"), servers.Where(s => s.UniqueId == 1001).Select(s => (s.Status, s.IpAddress)).Single());
    }

    [Fact]
    public async Task Connect_with_auth_is_refused_without_play_time_and_given_once_credited()
    {
        using var pc = await Pc();
        using var guest = await Guest("player2@pc.example");
        var token = await Login("player2@pc.example");
        var refused = new TaskCompletionSource<string>();
        var stale = new List<string>();
        guest.RequestConnectWithAuth(pc.UniqueId, token, _ => stale.Add("first: connect info"), error => refused.TrySetResult(error));
        Assert.Contains("NO_TIME_BALANCE", await refused.Task.WaitAsync(Wait));

        servers.Portal.Credit("player2@pc.example", 60);
        var info = new TaskCompletionSource<ConnectInfo>();
        guest.RequestConnectWithAuth(pc.UniqueId, token, connectInfo => info.TrySetResult(connectInfo), error => stale.Add("second: " + error));
        var connect = await info.Task.WaitAsync(Wait);
        Assert.Equal((1001L, "127.0.0.1", 7555, 60), (connect.TargetUniqueId, connect.Ip, connect.Port, connect.AllowedMinutes));

        // A later request's error reaches that request alone
        var offline = new TaskCompletionSource<string>();
        guest.RequestConnectWithAuth(1002, token, _ => { }, error => offline.TrySetResult(error));
        Assert.Contains("PC_OFFLINE", await offline.Task.WaitAsync(Wait));
        Assert.Empty(stale);
    }

    [Fact]
    public async Task Pc_info_gives_the_pc_address()
    {
        using var pc = await Pc();
        using var guest = await Guest();
        var peer = await guest.RequestPcInfoAsync(pc.UniqueId);
        Assert.Equal(("127.0.0.1", 7555), (peer!.PublicIp, peer.Port));
    }

    [Fact]
    public async Task Idle_pc_is_assigned()
    {
        using var pc = await Pc();
        using var guest = await Guest("player1@pc.example");
        var assigned = new TaskCompletionSource<long>();
        guest.OnIdleClientAssigned += id => assigned.TrySetResult(id);
        guest.RequestIdlePC("player1@pc.example");
        Assert.Equal(pc.UniqueId, await assigned.Task.WaitAsync(Wait));
    }

    [Fact]
    public async Task Pcs_by_franchise_lists_its_online_pcs()
    {
        using var pc = await Pc();
        using var guest = await Guest();
        var pcs = new TaskCompletionSource<List<long>>();
        guest.Gateway.OnPcsByFranchiseReceived += (franchiseId, list) => pcs.TrySetResult(list.Select(p => p.UniqueId).ToList());
        guest.Gateway.RequestPcsByFranchiseId("F100");
        Assert.Equal([pc.UniqueId], await pcs.Task.WaitAsync(Wait));
    }

    [Fact]
    public async Task Connect_command_reaches_the_target_device()
    {
        using var guest = await Guest("player1@pc.example");
        using var target = await Guest();
        var command = new TaskCompletionSource<long>();
        target.OnConnectToPC += id => command.TrySetResult(id);
        guest.ConnectToPc(target.UniqueId, 7558);
        Assert.Equal(guest.UniqueId, await command.Task.WaitAsync(Wait));
    }

    [Fact]
    public async Task Force_disconnect_reaches_its_event()
    {
        using var guest = await Guest();
        var kicked = new TaskCompletionSource<ForceDisconnectData>();
        guest.OnForceDisconnect += data => kicked.TrySetResult(data);
        servers.Gateway.ForceDisconnect(guest.UniqueId, new ForceDisconnectData { Reason = "admin_kick", Message = "bye" });
        Assert.Equal("admin_kick", (await kicked.Task.WaitAsync(Wait)).Reason);
    }

    [Fact]
    public async Task Ping_is_answered_and_the_gateway_gives_its_time()
    {
        using var guest = await Guest();
        var time = new TaskCompletionSource<long>();
        guest.Gateway.OnTimeResponse += unixMs => time.TrySetResult(unixMs);
        servers.Gateway.PingAll();
        Assert.InRange(DateTimeOffset.FromUnixTimeMilliseconds(await time.Task.WaitAsync(Wait)), DateTimeOffset.UtcNow.AddMinutes(-1), DateTimeOffset.UtcNow);
    }

    [Fact]
    public async Task Update_sent_to_a_pc_reaches_that_device()
    {
        using var sender = await Guest();
        using var device = await Guest();
        var update = new TaskCompletionSource<string>();
        device.Gateway.OnUpdateReceived += data => update.TrySetResult(data);
        sender.SendUpdateToPC(device.UniqueId, "MS4wLjEK");
        Assert.Equal("MS4wLjEK", await update.Task.WaitAsync(Wait));
    }

    [Fact]
    public async Task After_the_gateway_drops_the_manager_connects_again()
    {
        using var guest = await Guest();
        var first = guest.UniqueId;
        servers.Gateway.Drop(first);
        var end = DateTime.UtcNow.AddSeconds(20);
        while (guest.UniqueId == first && DateTime.UtcNow < end) await Task.Delay(200);
        Assert.True(guest.IsConnected);
        Assert.NotEqual(first, guest.UniqueId);
        Assert.Equal("", servers.Gateway.LoginIdOf(guest.UniqueId));
    }
}
