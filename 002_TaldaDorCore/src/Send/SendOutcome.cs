namespace TaldaDor.Core.Send;

/// <summary>
/// Why an emailed report did not go out - a small fixed set, because each one has a different
/// cause and therefore a different thing the technician can do about it.
/// </summary>
public enum SendFailureKind
{
    /// <summary>
    /// None pairs only with Sent = true, so a caller that checks Failure instead of Sent still
    /// reads a success correctly.
    /// </summary>
    None,

    /// Offline copy with no relay baked in. Retrying will never help, so this is not a "retry it".
    NotConfigured,

    /// Nothing resolved - no connection, or a broken proxy configuration.
    NoNetwork,

    /// The sign-in service or the mailbox refused the credentials.
    AuthRejected,

    /// Microsoft 365 said no for a reason other than the credentials.
    GraphRejected,

    /// The report is simply too big to mail.
    TooLarge,

    /// The request timed out.
    Timeout,

    /// Anything else. Kept honest rather than guessed at.
    Other,
}

/// <summary>
/// How an email send ended. It crosses the seam as a value, never as an exception.
///
/// A send that fails is an ordinary, expected event - a PC with no internet or a rotated
/// credential must never take the report down with it - and the UI needs to tell the reasons
/// apart, so a bare yes/no would force the caller to re-derive the reason from the wording.
///
/// The pair of fields each carry a job:
///   * <see cref="Message"/> is for the technician, finished prose. The UI shows it verbatim.
///   * <see cref="Detail"/>  is the raw technical detail, so one failure can be told apart from
///     another without reproducing it.
/// </summary>
public sealed record SendOutcome(
    bool Sent,
    SendFailureKind Failure,
    string Message,
    string? Detail = null)
{
    /// <summary>
    /// Success still goes through MessageFor, so the confirmation wording lives in one place with
    /// the failure wording and the record's Message is never blank.
    /// </summary>
    public static SendOutcome Success() =>
        new(true, SendFailureKind.None, MessageFor(SendFailureKind.None));

    /// <summary>
    /// Classify a non-2xx from the token service. 400/401/403 mean the request was understood and
    /// the credentials refused it. A 5xx is the service being sick; anything else is reported as other.
    /// </summary>
    public static SendOutcome FromTokenStatus(int status, string detail) =>
        status is 400 or 401 or 403
            ? Fail(SendFailureKind.AuthRejected, detail)
            : Fail(status >= 500 ? SendFailureKind.GraphRejected : SendFailureKind.Other,
                $"Sign-in service returned HTTP {status}. {detail}".Trim());

    /// <summary>
    /// Classify a <c>sendMail</c> status. 202 is the success there; 401/403 are the mailbox side
    /// refusing; 413 is a message past size.
    /// </summary>
    public static SendOutcome FromSendMailStatus(int status, string detail) => status switch
    {
        202 => Success(),
        401 or 403 => Fail(SendFailureKind.AuthRejected, detail),
        413 => Fail(SendFailureKind.TooLarge, detail),
        _ => Fail(SendFailureKind.GraphRejected, $"Microsoft 365 returned HTTP {status}. {detail}".Trim()),
    };

    /// <summary>
    /// Message is always derived from the kind, never passed in, so two failures of the same kind
    /// read identically; only Detail differs between them.
    /// </summary>
    public static SendOutcome Fail(SendFailureKind kind, string? detail = null)
        => new(false, kind, MessageFor(kind), detail);

    /// <summary>The wording shown to the technician for each outcome.
    /// The calm alternative is always named so the technician is never left guessing.</summary>
    public static string MessageFor(SendFailureKind kind) => kind switch
    {
        SendFailureKind.None => "Sent. SOLBETRO Computers has your report.",
        SendFailureKind.NotConfigured =>
            "This copy of the tool can't send email. Your report was saved - please email it to SOLBETRO Computers.",
        SendFailureKind.NoNetwork =>
            "Couldn't reach the internet. Your report was saved - connect and try again, or email it to SOLBETRO Computers.",
        SendFailureKind.AuthRejected =>
            "Couldn't send - this copy of the tool is out of date. Please get the latest version from SOLBETRO Computers. Your report was saved.",
        SendFailureKind.TooLarge =>
            "The report is too large to send automatically. Your report was saved - please email it to SOLBETRO Computers.",
        SendFailureKind.Timeout =>
            "Sending took too long. Your report was saved - try again, or email it to SOLBETRO Computers.",
        _ =>
            "Couldn't send the report. Your report was saved - please email it to SOLBETRO Computers.",
    };
}
