/*
 * Covers sign-in, sign-out, changing one's own password and lockout after wrong passwords over
 * HTTP, plus unit checks of NodeGrant.Covers, PasswordHasher and LoginThrottle. Each HTTP test
 * adds a throwaway viewer, signs in with fresh clients so sessions stay apart, and removes the
 * user in a finally block.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using JellyDock.Services;
using Microsoft.Extensions.DependencyInjection;

namespace JellyDock.Tests;

[Collection("service")]
public class AuthTests(ServiceFixture service)
{
    private AuthStore Users => service.Services.GetRequiredService<AuthStore>();

    private async Task<HttpResponseMessage> Login(HttpClient client, string name, string password) =>
        await client.PostAsJsonAsync("/api/auth/login", new { username = name, password });

    /// <summary>
    /// /api/auth/me answers without a session too, as the first test shows, so this can tell a live
    /// session from an ended one.
    /// </summary>
    private async Task<bool> SignedIn(HttpClient client) =>
        (await client.GetFromJsonAsync<JsonElement>("/api/auth/me")).GetProperty("authenticated").GetBoolean();

    [Fact]
    public async Task SignInMeAndSignOut()
    {
        var client = service.Client();
        var me = await client.GetFromJsonAsync<JsonElement>("/api/auth/me");
        Assert.False(me.GetProperty("authenticated").GetBoolean());
        // The fixture already created the administrator, so setup is not needed and a second setup
        // is refused with 409.
        Assert.False(me.GetProperty("setupNeeded").GetBoolean());

        var again = await client.PostAsJsonAsync("/api/auth/setup", new { username = "other", password = "long enough pass" });
        Assert.Equal(HttpStatusCode.Conflict, again.StatusCode);

        var login = await client.PostAsJsonAsync("/api/auth/login", new { username = ServiceFixture.AdminName, password = ServiceFixture.AdminPassword });
        Assert.Equal(HttpStatusCode.OK, login.StatusCode);
        me = await client.GetFromJsonAsync<JsonElement>("/api/auth/me");
        Assert.Equal("admin", me.GetProperty("role").GetString());

        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsync("/api/auth/logout", null)).StatusCode);
        // After logout the same client is 401 on a protected endpoint.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/nodes")).StatusCode);
    }

    // A viewer may change its own password; this session stays signed in, the others and the old password stop working.
    [Fact]
    public async Task OwnPasswordChange()
    {
        var user = Users.Add("tauth-pw", "first password", "viewer")!;
        try
        {
            var mine = service.Client();
            var other = service.Client();
            Assert.Equal(HttpStatusCode.OK, (await Login(mine, "tauth-pw", "first password")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await Login(other, "tauth-pw", "first password")).StatusCode);
            Task<HttpResponseMessage> Change(string current, string next) =>
                mine.PostAsJsonAsync("/api/auth/password", new { current, newPassword = next });

            // A wrong current password and a new one under the 8-character minimum are both 400
            // and leave the password as it was.
            Assert.Equal(HttpStatusCode.BadRequest, (await Change("wrong password", "second password")).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await Change("first password", "short")).StatusCode);
            Assert.Equal(HttpStatusCode.NoContent, (await Change("first password", "second password")).StatusCode);
            Assert.True(await SignedIn(mine));
            // The change signs out every other session of the user but keeps the one that made it.
            Assert.False(await SignedIn(other));
            Assert.Equal(HttpStatusCode.Unauthorized, (await Login(service.Client(), "tauth-pw", "first password")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await Login(service.Client(), "tauth-pw", "second password")).StatusCode);
        }
        finally { Users.Remove(user.Id); }
    }

    [Fact]
    public async Task RepeatedWrongPasswordsLockTheSignIn()
    {
        var user = Users.Add("tauth-throttle", "right password", "viewer")!;
        try
        {
            var client = service.Client();
            // Five wrong passwords are each 401; the sixth try is 429 even with the right
            // password, and the answer names the 15-minute lock.
            for (var i = 0; i < 5; i++)
                Assert.Equal(HttpStatusCode.Unauthorized, (await Login(client, "tauth-throttle", "wrong password")).StatusCode);
            var locked = await Login(client, "tauth-throttle", "right password");
            Assert.Equal((HttpStatusCode)429, locked.StatusCode);
            Assert.Contains("15 minute", await locked.Content.ReadAsStringAsync());
        }
        finally { Users.Remove(user.Id); }
    }

    /// <summary>
    /// The grant names container "web" and project "shop". All covers anything; "WEB" matches the
    /// name and "Shop" the project, case aside; "db" with no project or another project is not
    /// covered.
    /// </summary>
    [Theory]
    [InlineData(true, "db", null, true)]
    [InlineData(false, "WEB", null, true)]
    [InlineData(false, "db", "Shop", true)]
    [InlineData(false, "db", null, false)]
    [InlineData(false, "db", "other", false)]
    public void GrantCoversByNameProjectOrAll(bool all, string name, string? project, bool covered)
    {
        Assert.Equal(covered, new NodeGrant("node", all, ["web"], ["shop"]).Covers(name, project));
        // Without a project list only All or the name match, so the third row, covered above
        // through its project, is not covered here.
        Assert.Equal(covered && (all || name == "WEB"), new NodeGrant("node", all, ["web"]).Covers(name, project));
    }

    [Fact]
    public void PasswordHashes()
    {
        // The hash holds no plaintext and differs on each call for the same password, yet both
        // verify.
        var hash = PasswordHasher.Hash("long enough pass");
        Assert.DoesNotContain("long enough pass", hash);
        Assert.NotEqual(hash, PasswordHasher.Hash("long enough pass"));
        Assert.True(PasswordHasher.Verify("long enough pass", hash));
        // Verify is case-sensitive and answers false for a malformed hash instead of throwing.
        Assert.False(PasswordHasher.Verify("long enough Pass", hash));
        Assert.False(PasswordHasher.Verify("long enough pass", "1.!!.!!"));
        // Check returns an error for 7 characters or null and none for 8, so the minimum length is
        // 8.
        Assert.NotNull(PasswordHasher.Check("7 chars"));
        Assert.NotNull(PasswordHasher.Check(null));
        Assert.Null(PasswordHasher.Check("8 chars!"));
    }

    [Fact]
    public void ThrottleLocksANameFromOneAddress()
    {
        var throttle = new LoginThrottle();
        // Failures use "Bob" while lookups use "bob" and "BOB", so names are matched without case.
        // Four failures and a success reset the count; four more still leave no lock; the fifth
        // locks for 15 minutes.
        void Fail(int times) { for (var i = 0; i < times; i++) throttle.Failed("Bob", "10.0.0.1"); }
        Fail(4);
        throttle.Succeeded("bob", "10.0.0.1");
        Fail(4);
        Assert.Null(throttle.LockedFor("bob", "10.0.0.1"));
        Fail(1);
        Assert.InRange(throttle.LockedFor("BOB", "10.0.0.1")!.Value.TotalMinutes, 14.9, 15);
        // The lock is per name and address: another address or another name stays open, and a
        // success clears it.
        Assert.Null(throttle.LockedFor("bob", "10.0.0.2"));
        Assert.Null(throttle.LockedFor("alice", "10.0.0.1"));
        throttle.Succeeded("bob", "10.0.0.1");
        Assert.Null(throttle.LockedFor("bob", "10.0.0.1"));
    }
}
