namespace TaldaDor.Core.Collection;

/// <summary>What <c>NetGetJoinInformation</c> reports.</summary>
public enum NetJoinStatus { Unknown, Unjoined, Workgroup, Domain }

/// <summary>Which Microsoft Entra link the device has.</summary>
public enum AadJoinKind { None, Device, Workplace }

/// <summary>The raw facts about how the device is joined, as Windows reports them.</summary>
public sealed record JoinRaw(
    NetJoinStatus NetStatus,
    string? NetName,
    AadJoinKind AadKind,
    string? TenantId,
    string? TenantDisplayName,
    string? UserEmail);

/// <summary>
/// Turns the raw facts about how the device is connected into the single Join Type label the
/// sheet carries.
///
/// The rule has to be the right way round: a device both domain-joined and Entra-joined is
/// <b>Hybrid</b>, and checking the Entra flag first would report it as plain Entra joined. On
/// a hybrid machine the cloud join is registered too, so "Entra joined" is true and the
/// domain half of the story would be lost.
/// </summary>
public static class JoinStateClassifier
{
    public const string Domain = "Domain";
    public const string EntraJoined = "Entra joined";
    public const string Hybrid = "Hybrid";
    public const string EntraRegistered = "Entra registered";
    public const string Workgroup = "Workgroup";
    public const string Unknown = "Unknown";

    public static string Classify(NetJoinStatus netStatus, AadJoinKind aadKind)
    {
        var onDomain = netStatus == NetJoinStatus.Domain;
        var entraDevice = aadKind == AadJoinKind.Device;

        // This check must stay first, because a hybrid device satisfies both of the next two
        // tests.
        if (onDomain && entraDevice) { return Hybrid; }
        if (entraDevice) { return EntraJoined; }
        if (onDomain) { return Domain; }
        // A workplace-registered device that is not domain-joined outranks the workgroup label.
        if (aadKind == AadJoinKind.Workplace) { return EntraRegistered; }
        // Any known non-domain status, such as a workgroup or no network join, is reported as
        // Workgroup; only an Unknown status falls through.
        if (netStatus != NetJoinStatus.Unknown) { return Workgroup; }
        return Unknown;
    }

    /// <summary>
    /// Fill a section from the raw facts, and flag it <c>Partial</c> when Windows could not
    /// say what the state is.
    /// </summary>
    public static void Apply(JoinRaw raw, Model.JoinStateSection section)
    {
        section.JoinType = Classify(raw.NetStatus, raw.AadKind);
        section.DomainName = raw.NetStatus == NetJoinStatus.Domain ? raw.NetName : null;
        section.WorkgroupName = raw.NetStatus == NetJoinStatus.Workgroup ? raw.NetName : null;
        section.EntraJoinKind = raw.AadKind switch
        {
            AadJoinKind.Device => "device",
            AadJoinKind.Workplace => "workplace",
            _ => "none",
        };
        // Tenant and user fields are copied only when some Entra link exists, so a device with no
        // link keeps whatever the section already held.
        if (raw.AadKind != AadJoinKind.None)
        {
            section.TenantId = raw.TenantId;
            section.TenantDisplayName = raw.TenantDisplayName;
            section.EntraUserEmail = raw.UserEmail;
        }
        if (section.JoinType == Unknown)
        {
            section.MarkPartial("Windows did not report the join state");
        }
    }
}
