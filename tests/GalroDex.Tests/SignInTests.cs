/*
 * Tests MailApi sign-in against a fresh StandIn server per test: a wrong password, a two-step
 * login that needs a code, and a passkey-only account.
 */
using GalroDex.Core.Api;

namespace GalroDex.Tests;

public class SignInTests
{
    [Fact]
    public async Task WrongPasswordIsWordedPlainly()
    {
        using var s = new StandIn();
        var api = s.Api();
        // Friendly.Message gives the wording shown to users, and the failed login leaves the
        // client signed out.
        var e = await Assert.ThrowsAsync<ApiException>(() => api.LoginAsync(StandIn.Owner, "nope"));
        Assert.Equal("That email or password isn't right.", Friendly.Message(e));
        Assert.False(api.SignedIn);
    }

    [Fact]
    public async Task TwoStepTakesACodeAfterThePassword()
    {
        using var s = new StandIn();
        var api = s.Api();
        var step = await api.LoginAsync("ben@galrodex.test", "ben-pass-2026");
        // The password only reaches the code step, and step.Ticket carries that pending login into
        // LoginCodeAsync.
        Assert.False(step.Done);
        Assert.True(step.CodeAccepted);
        Assert.False(api.SignedIn);
        var wrong = await Assert.ThrowsAsync<ApiException>(() => api.LoginCodeAsync("ben@galrodex.test", step.Ticket!, "000000"));
        Assert.Equal("That code isn't right.", Friendly.Message(wrong));
        // Spaces around the code are accepted.
        var done = await api.LoginCodeAsync("ben@galrodex.test", step.Ticket!, " 7KQ2-M9XD ");
        Assert.True(done.Done);
        Assert.Equal("ben@galrodex.test", api.Account);
    }

    [Fact]
    public async Task PasskeyOnlyAccountTakesNoCode()
    {
        using var s = new StandIn();
        var step = await s.Api().LoginAsync("cai@galrodex.test", "cai-pass-2026");
        Assert.True(step.PasskeyOnly);
    }
}
