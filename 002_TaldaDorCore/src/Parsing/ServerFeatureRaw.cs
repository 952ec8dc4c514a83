/*
 * Holds one raw feature entry that links an id to its parent id.
 */
using TaldaDor.Core.Model;

namespace TaldaDor.Core.Parsing;

public sealed record ServerFeatureRaw(int Id, int ParentId, string Name);
