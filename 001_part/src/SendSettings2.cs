/// <summary>The job settings that go with a sent report.</summary>
internal sealed record SendSettings2(
    string Id,
    string CoveringAction,
    string DeployMethod,
    string CoveringReachable);
