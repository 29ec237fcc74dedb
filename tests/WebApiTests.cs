using ZalmeTro.Guest.Network;

namespace ZalmeTro.Tests;

[Collection("StandIns")]
public class WebApiTests
{
    [Fact]
    public async Task Login_gives_a_token_and_an_unpaid_balance_and_fails_on_a_wrong_password()
    {
        using var api = new WebApiClient("http://pc.service.example");
        var login = await api.LoginAsync("player3@pc.example", "player3pw");
        Assert.True(login.Success);
        Assert.NotEmpty(login.Token!);
        Assert.Equal(0, login.User!.TimeBalance);
        Assert.False((await api.LoginAsync("player3@pc.example", "wrong")).Success);
    }

    [Fact]
    public async Task Pc_list_is_given_for_the_token()
    {
        using var api = new WebApiClient("http://pc.service.example");
        var login = await api.LoginAsync("player3@pc.example", "player3pw");
        Assert.Contains(await api.GetAvailablePcsAsync(login.UserId!, login.Token!) ?? [], p => p.PcId == "1001");
        Assert.Null(await api.GetAvailablePcsAsync(login.UserId!, "not-a-token"));
    }
}
