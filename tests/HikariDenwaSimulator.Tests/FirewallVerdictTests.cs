/*
 * Checks FirewallInspector.Parse directly. Json builds the host's answer from compact rule
 * strings, and each case fixes which rules apply to the network's profile and what happens when
 * that profile is switched off or the category is missing. Malformed answers must throw, because
 * Inspect depends on that to report Unknown.
 */
using System.Text.Json;
using HikariDenwa.Shared.Firewall;

namespace HikariDenwaSimulator.Tests;

/// <summary>The firewall verdict from the PowerShell JSON: category, rules and switched-off profiles.</summary>
public sealed class FirewallVerdictTests
{
    /// <summary>Rules are "Direction/Action/Enabled/Profile" separated by ';'.</summary>
    private static string Json(string? category, string rules, string offProfile) => JsonSerializer.Serialize(new
    {
        Category = category,
        Rules = rules.Split(';').Select(r => r.Split('/'))
            .Select(f => new { Direction = f[0], Action = f[1], Enabled = bool.Parse(f[2]), Profile = f[3] }),
        Profiles = new[] { "Domain", "Private", "Public" }.Select(p => new { Name = p, Enabled = p != offProfile }),
    });

    /// <summary>
    /// Worked cases: a block beats an allow on the same profile; 'Private, public' matches Public
    /// regardless of case; disabled and outbound rules are ignored; a switched-off profile allows
    /// everything; a missing category assumes Public and sets the flag; DomainAuthenticated counts
    /// as Domain.
    /// </summary>
    [Theory]
    [InlineData("Public", "Inbound/Allow/true/Any;Inbound/Block/true/Public", "", FirewallVerdict.Blocked, "Public", false)]
    [InlineData("Public", "Inbound/Block/true/Domain;Inbound/Allow/true/Private, public", "", FirewallVerdict.Allowed, "Public", false)]
    [InlineData("Public", "Inbound/Block/false/Any;Outbound/Block/true/Any;Inbound/Allow/true/Any", "", FirewallVerdict.Allowed, "Public", false)]
    [InlineData("Private", "Inbound/Block/true/Any", "Private", FirewallVerdict.Allowed, "Private", false)]
    [InlineData(null, "Inbound/Allow/true/Private", "Private", FirewallVerdict.NoRule, "Public", true)]
    [InlineData("DomainAuthenticated", "Inbound/Allow/true/Domain", "", FirewallVerdict.Allowed, "Domain", false)]
    public void VerdictFollowsTheRulesOfTheNetworksProfile(
        string? category, string rules, string offProfile, FirewallVerdict verdict, string profile, bool assumed)
    {
        Assert.Equal(new FirewallInspection(verdict, profile, assumed), FirewallInspector.Parse(Json(category, rules, offProfile)));
    }

    /// <summary>
    /// A missing Rules property, an Enabled value given as the string "True", and leading non-JSON
    /// output each surface as a different exception type.
    /// </summary>
    [Theory]
    [InlineData("{\"Category\":\"Public\",\"Profiles\":[]}", typeof(KeyNotFoundException))]
    [InlineData("{\"Category\":\"Public\",\"Rules\":[],\"Profiles\":[{\"Name\":\"Public\",\"Enabled\":\"True\"}]}", typeof(InvalidOperationException))]
    [InlineData("WARNING: {", typeof(JsonException))]
    public void UnexpectedShapesThrowWhatInspectTurnsIntoUnknown(string json, Type exception)
    {
        Assert.IsAssignableFrom(exception, Record.Exception(() => FirewallInspector.Parse(json)));
    }
}
