/*
 * Sends a single text command to a local agent over a named pipe and turns its one-line reply into
 * a PipeResponse. Each public call opens a new connection, writes one UTF-8 line, reads one line
 * back and disposes the pipe, so no connection state is kept between calls. MachineName and
 * ConnectTimeout are static, settable, shared by every caller, and read on each call. Connect
 * failures and empty replies come back as failed PipeResponse objects. Errors during the write or
 * read propagate as exceptions.
 */
using System.IO.Pipes;
using System.Text;

namespace SerenityCompanion.AgentService;

/// <summary>
/// Caller-side helper for the companion agent. Connects to its
/// named pipe ( <c>\\.\pipe\SerenityCompanion.AgentServicePipe</c> ), sends one newline-
/// terminated command, reads one newline-terminated response, disconnects.
/// </summary>
/// <remarks>
/// The 5-second connect timeout is intentional: an in-session UI control should fail fast
/// if the agent isn't running rather than hang the dialog.
/// </remarks>
public static class AgentServiceClient
{
    /// <summary>Pipe name. Must match the agent's pipe server.</summary>
    private const string PipeName = "SerenityCompanion.AgentServicePipe";

    private const string CmdStart = "START";
    private const string CmdStop = "STOP";
    private const string CmdStatus = "STATUS";
    private const string CmdSetHost = "SETHOST";
    private const string CmdSetCommsMode = "SETCOMMSMODE";

    /// <summary>
    /// Machine the pipe lives on — "." = local machine.
    /// </summary>
    public static string MachineName { get; set; } = ".";

    /// <summary>
    /// Connect timeout on the client side, for catching the "agent isn't running at all"
    /// case fast.
    /// </summary>
    public static TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(5);

    // ------------------------------------------------------------------ //
    // Public API                                                          //
    // ------------------------------------------------------------------ //

    public static Task<PipeResponse> StartAsync(CancellationToken ct = default)
        => SendCommandAsync(CmdStart, ct);

    public static Task<PipeResponse> StopAsync(CancellationToken ct = default)
        => SendCommandAsync(CmdStop, ct);

    public static Task<PipeResponse> GetStatusAsync(CancellationToken ct = default)
        => SendCommandAsync(CmdStatus, ct);

    public static Task<PipeResponse> SetHostAsync(string hostName, CancellationToken ct = default)
        => SendCommandAsync($"{CmdSetHost} {hostName}", ct);

    /// <summary>
    /// The mode is sent as decimal text after one space: 2 becomes "SETCOMMSMODE 2".
    /// </summary>
    public static Task<PipeResponse> SetCommsModeAsync(int commsMode, CancellationToken ct = default)
        => SendCommandAsync($"{CmdSetCommsMode} {commsMode}", ct);

    // ------------------------------------------------------------------ //
    // Private helper                                                      //
    // ------------------------------------------------------------------ //

    private static async Task<PipeResponse> SendCommandAsync(string command, CancellationToken ct)
    {
        // Identification level lets the server learn the caller's identity but not act as that
        // caller.
        using var pipe = new NamedPipeClientStream(
            MachineName,
            PipeName,
            PipeDirection.InOut,
            PipeOptions.Asynchronous,
            System.Security.Principal.TokenImpersonationLevel.Identification);

        // The linked source cancels the connect when either the caller's token fires or
        // ConnectTimeout elapses, whichever comes first. The same limit is also passed to
        // ConnectAsync as its own timeout.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(ConnectTimeout);

        try
        {
            await pipe.ConnectAsync((int)ConnectTimeout.TotalMilliseconds, cts.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Connect timed out — the agent isn't running, or isn't listening on the pipe yet.
            return PipeResponse.Failure("TIMEOUT: could not connect to AgentService pipe.");
        }
        catch (Exception ex)
        {
            // This catch is also reached when the caller's own token cancels the connect, because
            // the filter above excludes that case. Caller cancellation during connect therefore
            // returns an EXCEPTION failure rather than throwing.
            return PipeResponse.Failure($"EXCEPTION: {ex.Message}");
        }

        // Match the server's message-mode setting so writes/reads are framed consistently.
        pipe.ReadMode = PipeTransmissionMode.Message;

        // A bufferSize of -1 selects the default buffer. leaveOpen stops the writer from closing
        // the pipe that the reader still needs. AutoFlush sends the command before the read below
        // starts waiting.
        using var writer = new StreamWriter(pipe, Encoding.UTF8, bufferSize: -1, leaveOpen: true)
        {
            AutoFlush = true
        };

        using var reader = new StreamReader(pipe, Encoding.UTF8, detectEncodingFromByteOrderMarks: true,
                                            bufferSize: -1, leaveOpen: true);

        // The timeout covers only connecting. The write and the read stop early only when the
        // caller's token is cancelled.
        await writer.WriteLineAsync(command.AsMemory(), ct);

        // Reads exactly one newline-terminated line; in message mode, that's one datagram.
        var raw = await reader.ReadLineAsync(ct);

        // ReadLineAsync yields null when the server closes the pipe without sending a line, and
        // Parse maps null to EMPTY_RESPONSE.
        return PipeResponse.Parse(raw);
    }
}

/// <summary>
/// Caller-visible view of an agent-service pipe command's result.
/// </summary>
public sealed class PipeResponse
{
    /// <summary>Server-side ACK prefix.</summary>
    private const string AckOk = "OK";

    /// <summary>Server-side NACK prefix. Followed by a reason string.</summary>
    private const string AckErr = "ERR";

    /// <summary>True when the server replied with the OK prefix.</summary>
    public bool Success { get; private init; }

    /// <summary>Raw text the server returned, unmodified.</summary>
    public string Raw { get; private init; } = string.Empty;

    /// <summary>
    /// Detail text. ERR: the reason. OK: the returned body (payload after OK, else empty).
    /// </summary>
    public string Detail { get; private init; } = string.Empty;

    /// <summary>Builds a <see cref="PipeResponse"/> from one raw reply line.</summary>
    internal static PipeResponse Parse(string raw)
    {
        // Null, empty or whitespace-only input becomes a failure whose detail is EMPTY_RESPONSE
        // and whose Raw is "ERR:EMPTY_RESPONSE".
        if (string.IsNullOrWhiteSpace(raw))
        {
            return Failure("EMPTY_RESPONSE");
        }

        // Any non-empty line that does not start with OK is a failure. The first four characters
        // are cut for Detail whatever they are: "ERR busy" gives "busy", while a line of four
        // characters or fewer is kept whole.
        if (raw.StartsWith(AckOk, StringComparison.OrdinalIgnoreCase))
        {
            // A line starting with OK in any letter case counts as success. Detail skips the
            // prefix plus one separator: "OK running" gives "running", and "OK" alone gives an
            // empty Detail.
            return new PipeResponse
            {
                Success = true,
                Raw = raw,
                Detail = raw.Length > AckOk.Length + 1 ? raw[(AckOk.Length + 1)..] : string.Empty
            };
        }

        // ACK='ERR' - strip the prefix and its separator.
        return new PipeResponse
        {
            Success = false,
            Raw = raw,
            Detail = raw.Length > AckErr.Length + 1 ? raw[(AckErr.Length + 1)..] : raw
        };
    }

    /// <summary>Sentinel for transport-level failures (timeout, exception, empty reply).</summary>
    internal static PipeResponse Failure(string detail) => new()
    {
        Success = false,
        Raw = $"ERR:{detail}",
        Detail = detail
    };

    /// <summary>String form is the server's raw reply.</summary>
    public override string ToString() => Raw;
}
