/*
 * Keeps the most recent connection milestones from all attempts in one queue under a lock.
 * BeginAttempt hands out an Attempt with a new numeric id and records Started for it. Every later
 * Record, Complete or SessionClosed call on that Attempt adds one breadcrumb to its owner through
 * Add. Snapshot copies the queue, oldest first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using ValdaLio.Core;

namespace ValdaLio.Diagnostics;

/// <summary>Bounded local ring of connection milestone breadcrumbs.</summary>
public sealed class ConnectionBreadcrumbs
{
    /// <summary>
    /// Once the ring holds this many entries, each new breadcrumb evicts the oldest one.
    /// </summary>
    public const int Capacity = 100;

    /// <summary>
    /// A shared instance; any other instance keeps its own ring and its own attempt counter.
    /// </summary>
    public static ConnectionBreadcrumbs Default { get; } = new();

    /// <summary>
    /// Guards only the queue; the attempt counter is updated with Interlocked instead.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly Queue<ConnectionBreadcrumb> _breadcrumbs = new();
    /// <summary>
    /// Starts at zero, so the first attempt gets id "1".
    /// </summary>
    private long _attempt;

    public Attempt BeginAttempt()
    {
        // Interlocked keeps ids unique when attempts begin concurrently, and the invariant culture
        // keeps them plain digits.
        var attempt = new Attempt(this, Interlocked.Increment(ref _attempt).ToString(CultureInfo.InvariantCulture));
        attempt.Record(ConnectionMilestone.Started);
        return attempt;
    }

    public ConnectionBreadcrumb[] Snapshot()
    {
        // The copy is taken under the lock, so callers can enumerate it while other threads keep
        // adding.
        using var _ = _gate.EnterScope();
        return _breadcrumbs.ToArray();
    }

    private void Add(ConnectionBreadcrumb breadcrumb)
    {
        using var _ = _gate.EnterScope();
        // For example, the 101st Add removes the first breadcrumb before enqueueing, so the count
        // stays at 100.
        if (_breadcrumbs.Count == Capacity)
        {
            _breadcrumbs.Dequeue();
        }

        _breadcrumbs.Enqueue(breadcrumb);
    }

    /// <summary>One per connection attempt; tags every milestone with the attempt id.</summary>
    public sealed class Attempt : IConnectionDiagnostics
    {
        private readonly ConnectionBreadcrumbs _owner;
        private readonly string _id;

        internal Attempt(ConnectionBreadcrumbs owner, string id)
        {
            _owner = owner;
            _id = id;
        }

        /// <summary>
        /// Only the exception's short type name is stored, never its message.
        /// </summary>
        public void Record(ConnectionMilestone milestone, ConnectOutcome? outcome = null, Exception? error = null)
        {
            _owner.Add(new ConnectionBreadcrumb(
                DateTimeOffset.UtcNow,
                milestone,
                Attempt: _id,
                outcome?.Kind,
                outcome?.Reason,
                ExceptionType: error?.GetType().Name,
                SocketError: FindSocketError(error)));
        }

        /// <summary>
        /// Unlike Record, this also stores the result's stage and route and the support code.
        /// </summary>
        public void Complete(SessionResult result, string supportCode)
        {
            _owner.Add(new ConnectionBreadcrumb(
                DateTimeOffset.UtcNow,
                ConnectionMilestone.Completed,
                Attempt: _id,
                result.Outcome.Kind,
                result.Outcome.Reason,
                result.Stage,
                result.Route,
                SupportCode: supportCode));
        }

        public void SessionClosed(DisconnectReason reason)
        {
            _owner.Add(new ConnectionBreadcrumb(
                DateTimeOffset.UtcNow,
                ConnectionMilestone.SessionClosed,
                Attempt: _id,
                DisconnectReason: reason));
        }

        /// <summary>
        /// Walks the InnerException chain from the outermost exception and returns the code of the
        /// first SocketException found, or null when there is none or error is null.
        /// </summary>
        private static SocketError? FindSocketError(Exception? error)
        {
            for (var current = error; current is not null; current = current.InnerException)
            {
                if (current is SocketException socketException)
                {
                    return socketException.SocketErrorCode;
                }
            }

            return null;
        }
    }
}
