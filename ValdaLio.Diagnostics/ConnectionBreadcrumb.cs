/*
 * Holds one connection milestone: which attempt it belongs to and, when known, its outcome,
 * reason, stage, route, support code, exception type, socket error and disconnect reason. ToSentry
 * turns it into a breadcrumb-shaped anonymous object in the "connection" category, with an error
 * or info level and a data map of only the fields that are set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using ValdaLio.Core;

namespace ValdaLio.Diagnostics;

/// <summary>One structured connection milestone. Carries no secret-bearing value.</summary>
public sealed record ConnectionBreadcrumb(
    DateTimeOffset Timestamp,
    ConnectionMilestone Milestone,
    string Attempt,
    ConnectOutcomeKind? Outcome = null,
    ConnectReason? Reason = null,
    ConnectStage? Stage = null,
    ScreenSharingRoute? Route = null,
    string? SupportCode = null,
    string? ExceptionType = null,
    SocketError? SocketError = null,
    DisconnectReason? DisconnectReason = null)
{
    /// <summary>
    /// Returns an untyped anonymous object whose property names are the breadcrumb keys, so the
    /// caller only has to serialize it.
    /// </summary>
    internal object ToSentry()
    {
        // UnexpectedFailure, any captured exception, an outcome other than Success or Cancelled, or a
        // disconnect reason other than None marks the breadcrumb as error; everything else is
        // info.
        var isError = Milestone == ConnectionMilestone.UnexpectedFailure
            || ExceptionType is not null
            || Outcome is not null and not ConnectOutcomeKind.Success and not ConnectOutcomeKind.Cancelled
            || (DisconnectReason is not null and not ValdaLio.Core.DisconnectReason.None);

        // Enum fields are written as their ToString names, and unset fields start as null here.
        var data = new Dictionary<string, string?>
        {
            ["attempt"] = Attempt,
            ["outcome"] = Outcome?.ToString(),
            ["reason"] = Reason?.ToString(),
            ["stage"] = Stage?.ToString(),
            ["route"] = Route?.ToString(),
            ["support_code"] = SupportCode,
            ["exception_type"] = ExceptionType,
            ["socket_error"] = SocketError?.ToString(),
            ["disconnect_reason"] = DisconnectReason?.ToString(),
        };

        // Null entries are dropped from data, so a Started breadcrumb for attempt "3" yields data
        // containing only attempt = "3".
        return new
        {
            timestamp = Timestamp,
            type = "default",
            category = "connection",
            message = Milestone.ToString(),
            level = isError ? "error" : "info",
            data = data.Where(pair => pair.Value is not null).ToDictionary(pair => pair.Key, pair => pair.Value!),
        };
    }
}
