/*
 * Holds the outcome of a sync as an immutable record of counts and conflicts.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Slate.Windows.Core;

/// <summary>
/// No check here keeps Applied or Failed non-negative or Conflicts non-null.
/// </summary>
public sealed record SlateSyncResult(int Applied, int Failed, IReadOnlyList<SlateConflict> Conflicts);
