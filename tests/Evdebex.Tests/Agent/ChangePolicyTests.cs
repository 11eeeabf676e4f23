/*
 * ChangePolicy's allow and deny rules per kind: the registry deny list wins inside an allowed key,
 * the privilege rule keeps user writes under HKCU, services pass a protected list, the
 * administrator rule and an allow list, and DNS targets need the "{guid}|v4" form.
 */
using Evdebex.Core.Changes;
using Evdebex.Security;

namespace Evdebex.Tests.Agent;

public sealed class ChangePolicyTests
{
    private const string Approved = @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
    private const string Dns = "{6b29fc40-ca47-1067-b31d-00dd010662da}";

    [Theory]
    [InlineData("registry", Approved + "|SecurityHealth", PrivilegeLevel.Administrator, false)]
    [InlineData("registry", Approved + "|SomeApp", PrivilegeLevel.Administrator, true)]
    [InlineData("registry", @"HKEY_LOCAL_MACHINE\SOFTWARE\EVDEBEX\|x", PrivilegeLevel.Administrator, true)]
    [InlineData("registry", @"HKLM\SOFTWARE\EVDEBEXX|x", PrivilegeLevel.Administrator, false)]
    [InlineData("registry", @"HKLM\SOFTWARE\EVDEBEX|x", PrivilegeLevel.User, false)]
    [InlineData("registry", @"HKCU\Software\Foo|x", PrivilegeLevel.User, true)]
    [InlineData("registry", @"HKCU\Software\..\Foo|x", PrivilegeLevel.User, false)]
    [InlineData("service", "DiagTrack", PrivilegeLevel.Administrator, true)]
    [InlineData("service", "diagtrack", PrivilegeLevel.User, false)]
    [InlineData("service", "WinDefend", PrivilegeLevel.Administrator, false)]
    [InlineData("service", "Spooler", PrivilegeLevel.Administrator, false)]
    [InlineData("dns", Dns + "|v4", PrivilegeLevel.Administrator, true)]
    [InlineData("dns", Dns + "|V4", PrivilegeLevel.Administrator, false)]
    [InlineData("dns", "6b29fc40-ca47-1067-b31d-00dd010662da|v6", PrivilegeLevel.Administrator, false)]
    [InlineData("dns", "{00000000-0000-0000-0000-000000000000}|v4", PrivilegeLevel.Administrator, false)]
    [InlineData("dns", Dns + "|v6", PrivilegeLevel.User, false)]
    [InlineData("powerscheme", "active", PrivilegeLevel.User, true)]
    [InlineData("memory", "summary", PrivilegeLevel.Administrator, false)]
    public void Validate_allows_and_refuses_per_kind(string kind, string path, PrivilegeLevel privilege, bool allowed)
    {
        string? refusal = ChangePolicy.Validate(new ChangeTarget(kind, path, privilege));
        Assert.Equal(allowed, refusal is null);
    }
}
