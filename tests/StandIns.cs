using StandIns;

namespace ZalmeTro.Tests;

// The gateway and portal stand-ins, started once per test run on the ports Guest3 uses.
public sealed class StandInsFixture
{
    public readonly GatewayStandIn Gateway = new();
    public readonly PortalStandIn Portal = new();

    public StandInsFixture()
    {
        foreach (var run in new[] { Gateway.RunAsync(), Portal.RunAsync() })
            if (run.IsFaulted) throw run.Exception!;
    }
}

[CollectionDefinition("StandIns")]
public sealed class StandInsCollection : ICollectionFixture<StandInsFixture>;
