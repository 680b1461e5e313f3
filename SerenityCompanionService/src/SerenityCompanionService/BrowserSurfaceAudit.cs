/*
 * ASP.NET Core middleware that logs each request whose path contains /Serenity/ and always passes
 * it on unchanged. InvokeAsync runs Record inside a catch, so any failure there shrinks to a debug
 * line, and then calls the next component. Record takes the action from the last path segment and
 * tags it browser-reachable or native-only. Credential actions are logged every time. All other
 * actions are counted per caller key in a dictionary shared across requests, and logged on the
 * first sighting and on every 500th.
 */
using DorlaDex.Common.Utilities;

using Microsoft.AspNetCore.Http;

namespace SerenityCompanionService;

/// <summary>
/// Records which local-HTTP actions arrive, from which caller (remote address, <c>Origin</c>,
/// <c>Referer</c>, user agent, presence of an <c>Authorization</c> header), and whether the
/// action is one a browser surface is expected to call. Knowledge only — nothing is removed
/// or refused. Telemetry lands in the companion's own logs and stays on the device.
/// </summary>
public sealed class BrowserSurfaceAudit(RequestDelegate next, DorlaDex.Common.Utilities.ILogger logger)
{
    /// <summary>
    /// Actions a browser surface is expected to call. Anything outside this set is logged as
    /// native-only. Informational only — nothing here is removed.
    /// </summary>
    private static readonly HashSet<string> BrowserReachable = new(StringComparer.OrdinalIgnoreCase)
    {
        "Ping",
        "StartScanning",
        "StopScanning",
        "GetAvailableDevices",
        "ConnectToDevice",
        "DisconnectDevice",
        "GetDeviceInfo",
        "PauseConnection",
        "GetOAuth2Credentials",
        "ChangePin",
        "VGSDeviceActivation",
        "SendCommand",
        "GetDiscoveryEndpoint",
        "GetTransactionState",
    };

    /// <summary>
    /// Actions that consent-gate or move credentials: OAuth 2.0 credentials, the PIN, and
    /// VGS activation credentials. These are always recorded, never count-collapsed.
    /// </summary>
    private static readonly HashSet<string> AlwaysRecord = new(StringComparer.OrdinalIgnoreCase)
    {
        "GetOAuth2Credentials",
        "ChangePin",
        "VGSDeviceActivation",
    };

    /// <summary>Repeat callers are logged once every this many requests, not every request.</summary>
    private const int RepeatSummaryInterval = 500;

    /// <summary>Bound on the distinct-caller dictionary so a misbehaving local caller can't grow it without limit.</summary>
    private const int MaxTrackedCallers = 256;

    private readonly RequestDelegate next = next;
    private readonly DorlaDex.Common.Utilities.ILogger Logger = logger;

    // caller key -> request count for this process run
    private readonly Dictionary<string, int> seen = new(StringComparer.Ordinal);
    /// <summary>
    /// One middleware instance serves all concurrent requests for the app's lifetime, so every
    /// access to seen happens under this lock.
    /// </summary>
    private readonly object seenLock = new();

    public async Task InvokeAsync(HttpContext context)
    {
        try
        {
            Record(context);
        }
        catch (Exception ex)
        {
            // Telemetry must never break a request.
            Logger.Debug($"BrowserSurfaceAudit skipped a request: {ex.Message}");
        }

        // This call sits outside the try, so exceptions from later middleware or controllers
        // propagate normally.
        await next(context).ConfigureAwait(false);
    }

    private void Record(HttpContext context)
    {
        string path = context.Request.Path.Value ?? string.Empty;

        const string serenitySegment = "/Serenity/";
        if (path.IndexOf(serenitySegment, StringComparison.OrdinalIgnoreCase) < 0)
        {
            return;
        }

        // The action is the last path segment.
        string action = path[(path.LastIndexOf('/') + 1)..];
        // A path ending in a slash, such as /Serenity/, gives an empty action and is skipped.
        // /api/Serenity/Ping gives Ping.
        if (string.IsNullOrEmpty(action))
        {
            return;
        }

        bool preflight = HttpMethods.IsOptions(context.Request.Method);
        bool reachable = BrowserReachable.Contains(action);

        string origin = Header(context, "Origin");
        string referer = Header(context, "Referer");
        // An absent header becomes (none) first. A longer user agent is cut to 120 characters.
        string userAgent = Truncate(Header(context, "User-Agent"), 120);
        bool hasAuth = context.Request.Headers.ContainsKey("Authorization");
        string remote = context.Connection.RemoteIpAddress == null
            ? "(unknown)"
            : $"{context.Connection.RemoteIpAddress}:{context.Connection.RemotePort}";

        string detail =
            $"action={action} tier={(reachable ? "browser-reachable" : "native-only")} " +
            $"method={context.Request.Method}{(preflight ? " (preflight)" : string.Empty)} " +
            $"remote={remote} origin={origin} referer={referer} auth={(hasAuth ? "present" : "absent")} " +
            $"ua={userAgent}";

        // Credential-bearing actions are always logged: rare by nature, high security value.
        if (AlwaysRecord.Contains(action))
        {
            // Returning here skips the counter, so these actions never add an entry to seen or
            // trigger its reset.
            Logger.Info($"HTTP caller (card operation): {detail}");
            return;
        }

        // Referer and user agent are left out of the key, so they do not split callers. The remote
        // port is included, so a new client connection counts as a new caller.
        string key = $"{action}|{remote}|{origin}|{context.Request.Method}|{hasAuth}";
        int count;
        lock (seenLock)
        {
            // The check runs before the insert, so the dictionary clears once it holds 257
            // entries. After that, every caller's next request is logged again as a first
            // sighting.
            if (seen.Count > MaxTrackedCallers)
            {
                seen.Clear();
            }

            // An unseen key leaves count at 0, so the increment gives 1 on the first request.
            seen.TryGetValue(key, out count);
            count++;
            seen[key] = count;
        }

        // The first sighting of a caller is logged in full; repeats only as a periodic count.
        if (count == 1)
        {
            Logger.Info($"HTTP caller: {detail}");
            return;
        }

        // A caller seen 1,200 times is logged only at counts 1, 500 and 1000.
        if (count % RepeatSummaryInterval == 0)
        {
            Logger.Info($"HTTP caller (x{count}): {detail}");
        }
    }

    private static string Header(HttpContext context, string name)
    {
        // A header sent several times is joined with commas. An absent header gives an empty
        // string, which is shown as (none).
        string? value = context.Request.Headers[name].ToString();
        return string.IsNullOrEmpty(value) ? "(none)" : value;
    }

    /// <summary>
    /// A 130-character value becomes its first 120 characters followed by "…". A null value becomes
    /// an empty string.
    /// </summary>
    private static string Truncate(string? value, int max)
        => value is null || value.Length <= max ? value ?? string.Empty : value[..max] + "…";
}
