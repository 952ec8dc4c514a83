/*
 * Immutable positional records with value equality that hold raw field values for services,
 * shares, virtual machines, and each machine's settings, memory, processor and disk entries.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace TaldaDor.Core.Parsing;

public sealed record ServiceStateRaw(string Name, string Status, string StartType);

public sealed record ShareRaw(string Name, string Path, long Type, string Description);

public sealed record VmRaw(string Id, string Name, long? EnabledState);

public sealed record VmSettingsRaw(string VmId, string SubType, string Version);

/// <summary>
/// The nullable fields let an absent value stay null instead of turning into zero or false.
/// </summary>
public sealed record VmMemoryRaw(string InstanceId, long? Megabytes, bool? Dynamic);

public sealed record VmProcessorRaw(string InstanceId, long? Count);

/// <summary>
/// One disk entry can carry several paths, exposed as a read-only list.
/// </summary>
public sealed record VmDiskRaw(string InstanceId, IReadOnlyList<string> Paths);
