/*
 * Immutable result carrying a success flag, a message, and optional record and operation lists
 * that default to null.
 */
using System.Text.Json;

namespace Slate.Windows.Core;

public sealed record LocalMcpToolResponse(
    bool Ok,
    string Message,
    IReadOnlyList<SlateRecord>? Records = null,
    IReadOnlyList<SlateOperation>? Operations = null);
