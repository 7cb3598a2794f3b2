/*
 * Immutable request records for task creation and partial task updates, chat messages, and a
 * desktop code exchange whose JSON names are fixed by attributes.
 */
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Slate.Windows.Core;

public sealed record SlateCreateTaskRequest(
    string OrganizationId,
    string WorkspaceId,
    string BoardId,
    string Title,
    string? Description,
    string? Stage,
    string? ListId,
    IReadOnlyList<string>? AssigneeIds);

/// <summary>
/// Every field is nullable, so a patch may carry any subset of the task's fields.
/// </summary>
public sealed record SlateTaskPatch(
    string? Title,
    string? Description,
    string? Stage,
    string? ListId,
    string? Priority);

public sealed record SlateUpdateTaskRequest(
    string OrganizationId,
    string WorkspaceId,
    string BoardId,
    int? ExpectedRevision,
    SlateTaskPatch Patch);

public sealed record SlateCreateChatMessageRequest(
    string OrganizationId,
    string WorkspaceId,
    string ClientMessageId,
    string Body);

/// <summary>
/// Only Code is required, since Platform defaults to "windows" and the other two fields to null.
/// </summary>
public sealed record SlateDesktopExchangeRequest(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("platform")] string Platform = "windows",
    [property: JsonPropertyName("deviceName")] string? DeviceName = null,
    [property: JsonPropertyName("appVersion")] string? AppVersion = null);
