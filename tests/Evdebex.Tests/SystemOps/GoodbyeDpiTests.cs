/*
 * GoodbyeDPI: the command lines the service is given and read back by, the mapping to the
 * DNS-redirecting profiles, and the handler's state comparison, text and target check.
 */
using System.Globalization;
using Evdebex.Core.Changes;
using Evdebex.SystemOps.Discord;

namespace Evdebex.Tests.SystemOps;

public sealed class GoodbyeDpiTests
{
    [Fact]
    public void CommandLine_ParsesBackToEveryProfileAndScope()
    {
        foreach (DpiMethod method in GoodbyeDpiMethods.All)
            foreach (DpiScope scope in new[] { DpiScope.Discord, DpiScope.All })
                Assert.Equal((method, scope), GoodbyeDpiMethods.Parse(GoodbyeDpiMethods.CommandLine(method, scope)));
    }

    /// <summary>
    /// Profiles already in the DNS-redirecting set map to themselves, and the rest map onto one of
    /// them: Alt1 to Alt3, Alt2 to Alt4 and Alt6 to Alt5. Each id here must be one that Find
    /// recognises, because its result is passed to WithDns with the null-forgiving operator.
    /// </summary>
    [Theory]
    [InlineData("Default", "Default")]
    [InlineData("Alt1", "Alt3")]
    [InlineData("Alt2", "Alt4")]
    [InlineData("Alt3", "Alt3")]
    [InlineData("Alt4", "Alt4")]
    [InlineData("Alt5", "Alt5")]
    [InlineData("Alt6", "Alt5")]
    public void WithDns_MapsEachProfile(string id, string expected) =>
        Assert.Equal(expected, GoodbyeDpiMethods.WithDns(GoodbyeDpiMethods.Find(id)!).Id);

    /// <summary>
    /// Parse answers null for an empty line and for command lines that CommandLine did not produce,
    /// even when they name goodbyedpi.exe with switches.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData(@"""C:\Tools\goodbyedpi.exe"" -5")]
    [InlineData("goodbyedpi.exe --set-ttl 3")]
    public void Parse_ForeignCommandLine_IsNothing(string commandLine) =>
        Assert.Null(GoodbyeDpiMethods.Parse(commandLine));

    /// <summary>
    /// Once Installed is false, nothing else counts: the first case is equal even though its second
    /// state carries Method and Running. Two installed states that differ only in Scope are
    /// unequal. A missing install and an installed but stopped service are also unequal.
    /// </summary>
    [Theory]
    [InlineData(@"{""Installed"":false}", @"{""Installed"":false,""Method"":""Alt1"",""Running"":true}", true)]
    [InlineData(@"{""Installed"":true,""Method"":""Alt4"",""Scope"":""Discord"",""AutoStart"":true,""Running"":true}",
        @"{""Installed"":true,""Method"":""Alt4"",""Scope"":""Discord"",""AutoStart"":true,""Running"":true}", true)]
    [InlineData(@"{""Installed"":true,""Method"":""Alt4"",""Scope"":""Discord"",""AutoStart"":true,""Running"":true}",
        @"{""Installed"":true,""Method"":""Alt4"",""Scope"":""All"",""AutoStart"":true,""Running"":true}", false)]
    [InlineData(@"{""Installed"":false}", @"{""Installed"":true,""Method"":""Default"",""Scope"":""All"",""Running"":false}", false)]
    public void StatesEqual_ComparesStates(string a, string b, bool expected) =>
        Assert.Equal(expected, new GoodbyeDpiHandler().StatesEqual(a, b));

    /// <summary>
    /// The expected text joins profile name, scope, start mode and run state with commas. An
    /// Unknown method gets the outside-change label, and "?" takes the scope position when Scope is
    /// absent.
    /// </summary>
    [Theory]
    [InlineData(@"{""Installed"":false}", "Not installed")]
    [InlineData(@"{""Installed"":true,""Method"":""Alt4"",""Scope"":""Discord"",""AutoStart"":true,""Running"":true}",
        "Alternative 4, Discord only, starts with Windows, running")]
    [InlineData(@"{""Installed"":true,""Method"":""Unknown"",""AutoStart"":false,""Running"":false}",
        "changed outside OxPerf, ?, starts manually, stopped")]
    public void Describe_ShowsState(string state, string expected)
    {
        // Setting the invariant UI culture keeps the expected English strings valid on a machine
        // set to another language.
        CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;
        Assert.Equal(expected, new GoodbyeDpiHandler().Describe(state));
    }

    /// <summary>
    /// Neither name is accepted as a target, so Apply must reject them with its own check instead
    /// of going on to the service manager.
    /// </summary>
    [Theory]
    [InlineData("GoodbyeDPI")]
    [InlineData("evdebexgoodbyedpi")]
    public void Apply_ForeignPath_IsRefusedBeforeTheServiceManager(string path) =>
        // On Linux a call into advapi32 would fail with DllNotFoundException, not ChangeException.
        Assert.Throws<ChangeException>(() => new GoodbyeDpiHandler().Apply(path, GoodbyeDpiState.NotInstalled.ToJson()));
}
