using System.Runtime.Versioning;

namespace TaldaDor.Core.Parsing;

/// <summary>
/// A profile entry read from the classic Outlook registry: the subkey name plus its values.
/// </summary>
public sealed record ClassicAccountEntry(string ProfileName, IReadOnlyDictionary<string, string?> Values);
