using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace JellyDock.Tests;

[Collection("service")]
public class AuthTests(ServiceFixture service)
{
    [Fact]
    public async Task SignInMeAndSignOut()
    {
        var client = service.Client();
        var me = await client.GetFromJsonAsync<JsonElement>("/api/auth/me");
        Assert.False(me.GetProperty("authenticated").GetBoolean());
        Assert.False(me.GetProperty("setupNeeded").GetBoolean());

        var again = await client.PostAsJsonAsync("/api/auth/setup", new { username = "other", password = "long enough pass" });
        Assert.Equal(HttpStatusCode.Conflict, again.StatusCode);

        var login = await client.PostAsJsonAsync("/api/auth/login", new { username = ServiceFixture.AdminName, password = ServiceFixture.AdminPassword });
        Assert.Equal(HttpStatusCode.OK, login.StatusCode);
        me = await client.GetFromJsonAsync<JsonElement>("/api/auth/me");
        Assert.Equal("admin", me.GetProperty("role").GetString());

        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsync("/api/auth/logout", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/nodes")).StatusCode);
    }
}
