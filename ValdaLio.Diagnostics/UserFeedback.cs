using System.Net.Http.Headers;
using System.Net.Mail;
using System.Reflection;
using System.Text.Json;
using ValdaLio.Core;
using Sentry;
using Sentry.Extensibility;
using Sentry.Protocol.Envelopes;

namespace ValdaLio.Diagnostics;

/// <summary>
/// User-submitted feedback sent to Sentry, with an optional session-statistics snapshot attached
/// and the most recent connection breadcrumbs carried on the same event.
/// </summary>
public sealed class UserFeedback(HttpClient http)
{
    public const int SubjectLimit = 200;
    public const int DescriptionLimit = 10_000;
    public const int EmailLimit = 254;

    /// <summary>Returns a user-facing message when the subject, description or email is unusable.</summary>
    public static string? Validate(string subject, string description, string email) =>
        string.IsNullOrWhiteSpace(subject) || subject.Length > SubjectLimit ? SupportErrors.Format("ERR066", "Enter a subject of up to 200 characters.")
        : string.IsNullOrWhiteSpace(description) || description.Length > DescriptionLimit ? SupportErrors.Format("ERR067", "Describe the issue in up to 10,000 characters.")
        : email.Length > EmailLimit || (!string.IsNullOrWhiteSpace(email) && (!MailAddress.TryCreate(email.Trim(), out var recognized) || recognized.Address != email.Trim())) ? SupportErrors.Format("ERR068", "Enter a valid email address, or leave it empty.")
        : null;

    public async Task SendAsync(string subject, string description, string email, StatisticsReport? statistics = null, CancellationToken cancellationToken = default, IReadOnlyList<ConnectionBreadcrumb>? breadcrumbs = null)
    {
        if (Validate(subject, description, email) is { } message) throw new ArgumentException(message);
        // At most the Capacity (100) most recent breadcrumbs are kept; with a null list, or an empty one, none
        // are sent.
        var connectionHistory = breadcrumbs?.TakeLast(ConnectionBreadcrumbs.Capacity).Select(crumb => crumb.ToSentry()).ToArray();
        var transport = new FeedbackTransport(http, cancellationToken);
        var options = CrashReporting.CreateOptions();
        // A dedicated transport posts the feedback to the project's ingest, which keeps the real
        // delivery outcome observable.
        options.Transport = transport;
        // Attachments above 128 KiB (131,072 bytes) are left out by the SDK, so an oversized
        // statistics snapshot is dropped rather than sent.
        options.MaxAttachmentSize = 128 * 1024;
        var fields = new Dictionary<string, string> { ["message"] = subject.Trim() + "\n\n" + description.Trim() };
        if (!string.IsNullOrWhiteSpace(email)) fields["contact_email"] = email.Trim();
        options.SetBeforeSendFeedback(original => SentryEvent.FromJson(JsonSerializer.SerializeToElement(new
        {
            event_id = original.EventId.ToString(),
            timestamp = original.Timestamp,
            type = "feedback",
            level = "info",
            platform = "csharp",
            release = "ValdaLio@" + typeof(UserFeedback).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion,
            contexts = new { feedback = fields },
            breadcrumbs = connectionHistory is { Length: > 0 } ? connectionHistory : null
        })));
        using SentryClient client = new(options);
        Scope scope = new(options);
        if (statistics is not null) scope.AddAttachment(JsonSerializer.SerializeToUtf8Bytes(statistics), "session-statistics.json", AttachmentType.Default, "application/json");
        client.CaptureFeedback(new SentryFeedback(subject.Trim() + "\n\n" + description.Trim(), string.IsNullOrWhiteSpace(email) ? null : email.Trim()), out var result, scope);
        // A failed capture throws before waiting, because Delivered would never complete in that
        // case.
        if (result != CaptureFeedbackResult.Success) throw new HttpRequestException("Feedback could not be submitted.");
        // CaptureFeedback only hands the envelope to the transport; waiting on Delivered surfaces
        // the HTTP outcome, and the token ends the wait if the transport never completes it.
        await transport.Delivered.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    private static readonly Uri Endpoint = new("https://your-org.ingest.de.sentry.io/api/your-project-id/envelope/");

    /// <summary>
    /// Serializes the feedback envelope and sends it to the project's envelope endpoint with
    /// the HttpClient it is handed, and completes Delivered only on a confirmed 2xx: every other
    /// outcome completes it with the underlying exception so the awaited send reports the real
    /// delivery result.
    /// </summary>
    private sealed class FeedbackTransport(HttpClient http, CancellationToken cancellationToken) : ITransport
    {
        /// <summary>
        /// Continuations run asynchronously so the code after the await in SendAsync does not
        /// resume inline on the transport's thread.
        /// </summary>
        public TaskCompletionSource Delivered { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public async Task SendEnvelopeAsync(Envelope envelope, CancellationToken sdkCancellationToken = default)
        {
            try
            {
                using (var buffer = new MemoryStream())
                {
                    await envelope.SerializeAsync(buffer, logger: null, cancellationToken).ConfigureAwait(false);
                    using var content = new ByteArrayContent(buffer.ToArray());
                    content.Headers.ContentType = new MediaTypeHeaderValue("application/x-sentry-envelope");
                    using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint) { Content = content };
                    // The public key is the user-info part of the DSN-style URI, so the auth
                    // header carries only the key before the "@", not the host or project path.
                    request.Headers.TryAddWithoutValidation("X-Sentry-Auth", "Sentry sentry_version=7, sentry_key=" + new Uri("https://your-public-key@your-org.ingest.de.sentry.io/your-project-id").UserInfo);
                    using var sent = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
                    // Any non-2xx status becomes an exception here and is routed to the catch
                    // below.
                    sent.EnsureSuccessStatusCode();
                    Delivered.TrySetResult();
                }
            }
            catch (Exception failure)
            {
                // Any failure, including a cancelled serialization or request, completes Delivered
                // with that exception so the awaiting send rethrows it instead of hanging; TrySet
                // keeps a second envelope from throwing.
                Delivered.TrySetException(failure);
            }
        }
    }
}
