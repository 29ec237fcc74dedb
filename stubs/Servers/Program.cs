// Stand-in servers for Guest3: the host PC, the gateway and the web/portal API.
// Usage: StandIns host [--port 7555] [--reject] [--gateway <DeviceId>] | gateway | portal | all
namespace StandIns;

public static class Program
{
    public static async Task Main(string[] args)
    {
        switch (args.FirstOrDefault())
        {
            case "host":
                await new HostStandIn(args.Skip(1).ToArray()).RunAsync();
                break;
            case "gateway":
                await new GatewayStandIn().RunAsync();
                break;
            case "portal":
                await new PortalStandIn().RunAsync();
                break;
            case "all":
                await Task.WhenAll(new GatewayStandIn().RunAsync(), new PortalStandIn().RunAsync(), new HostStandIn(args.Skip(1).Append("--gateway").Append("PC-SEOUL-01").ToArray()).RunAsync());
                break;
            default:
                Console.WriteLine("Usage: StandIns host|gateway|portal|all");
                await Task.CompletedTask;
                break;
        }
    }
}
