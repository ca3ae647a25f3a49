using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Lextm.SharpSnmpLib.Security;

namespace PrinterPier.Core.Snmp;

/// <summary>
/// <see cref="ISnmpClient"/> over SharpSnmpLib: SNMPv1/v2c community reads (GET, GET-NEXT, GET-BULK where
/// the version has it) and SNMPv3 USM reads, including SHA-256/384/512 and AES-192/256.
/// </summary>
public sealed class SharpSnmpClient : ISnmpClient
{
    /// <summary>
    /// A new Session is built for every GetAsync and WalkAsync call, so each call resolves the name
    /// again and, for v3, repeats discovery; RequestAsync updates Report in place.
    /// </summary>
    private sealed class Session
    {
        public required SnmpEndpoint Endpoint { get; init; }
        public required IPEndPoint Address { get; init; }
        public IPrivacyProvider? Privacy { get; init; }
        /// <summary>The latest SNMPv3 report (engine discovery or refresh); null for SNMPv1/v2c.</summary>
        public ISnmpMessage? Report { get; set; }
    }

    /// <summary>
    /// Devices (keyed by host:port:version) whose GET-BULK walk failed; they are walked with GET-NEXT
    /// from then on.
    /// </summary>
    private static readonly ConcurrentDictionary<string, bool> BulkBroken = new();
    /// <summary>
    /// When each device (same key as above) last answered a request. A silent bulk walk only marks bulk
    /// as broken for a device that answered recently.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DateTime> LastResponse = new();
    /// <summary>
    /// GET batch size, walk row cap, and GET-BULK max-repetitions (non-repeaters are always 0).
    /// </summary>
    private const int GetChunk = 16;
    private const int MaxWalkRows = 4000;
    private const int MaxRepetitions = 10;

    public async Task<IReadOnlyList<SnmpValue>> GetAsync(
        SnmpEndpoint endpoint, IReadOnlyList<string> oids, CancellationToken cancellationToken)
    {
        var result = new List<SnmpValue>(oids.Count);
        var session = await OpenAsync(endpoint, cancellationToken).ConfigureAwait(false);
        // Requests go out GetChunk OIDs at a time; for example, 40 OIDs become requests of 16, 16
        // and 8.
        for (var i = 0; i < oids.Count; i += GetChunk)
        {
            var chunk = oids.Skip(i).Take(GetChunk).ToList();
            // A refusal is split into single-OID requests only for v1 or for a chunk of several
            // OIDs; a refused single OID on v2c or v3 propagates as is.
            try
            {
                result.AddRange(await RequestAsync(session, chunk, Mode.Get, cancellationToken).ConfigureAwait(false));
            }
            catch (SnmpRefusedException ex) when (!ex.Auth && (endpoint.Credential.Version == SnmpVersion.V1 || chunk.Count > 1))
            {
                // One absent object can make the device refuse the whole request (v1 answers noSuchName),
                // so retry each OID on its own and mark the refused ones as missing.
                foreach (var oid in chunk)
                    try
                    {
                        result.AddRange(await RequestAsync(session, new[] { oid }, Mode.Get, cancellationToken).ConfigureAwait(false));
                    }
                    catch (SnmpRefusedException refused) when (!refused.Auth)
                    {
                        // One entry per OID keeps the results in request order, with the refused
                        // OIDs as Missing in their places.
                        result.Add(new SnmpValue(Oids.Normalize(oid), SnmpValueKind.Missing, 0, ""));
                    }
            }
        }
        return result;
    }

    /// <summary>
    /// Walks the subtree. v2c and v3 use GET-BULK unless the device is known to fail it, and fall back to
    /// GET-NEXT when a bulk walk fails; v1 has no bulk.
    /// </summary>
    public async Task<IReadOnlyList<SnmpValue>> WalkAsync(
        SnmpEndpoint endpoint, string rootOid, CancellationToken cancellationToken)
    {
        var root = Oids.Normalize(rootOid);
        var session = await OpenAsync(endpoint, cancellationToken).ConfigureAwait(false);
        var key = Key(endpoint);
        // v1 has no GET-BULK, and a device already marked broken skips straight to GET-NEXT.
        if (endpoint.Credential.Version != SnmpVersion.V1 && !BulkBroken.ContainsKey(key))
        {
            try
            {
                return await WalkLoopAsync(session, root, Mode.Bulk, cancellationToken).ConfigureAwait(false);
            }
            catch (SnmpUnreachableException)
                // Silence only proves bulk broken for a device that answered within the last ten minutes;
                // a device that is simply gone proves nothing.
                when (LastResponse.TryGetValue(key, out var last) && DateTime.UtcNow - last < TimeSpan.FromMinutes(10)
                      && BulkBroken.TryAdd(key, true))
            {
            }
            catch (SnmpRefusedException ex) when (!ex.Auth && BulkBroken.TryAdd(key, true))
            {
            }
        }
        // This is reached for v1, for devices marked broken, and after a bulk failure that the
        // filters above accepted.
        return await WalkLoopAsync(session, root, Mode.Next, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The version is part of the key, so v2c and v3 on the same host:port are tracked separately.
    /// </summary>
    private static string Key(SnmpEndpoint e) => e.Host + ":" + e.Port + ":" + e.Credential.Version;

    private static async Task<IReadOnlyList<SnmpValue>> WalkLoopAsync(
        Session session, string root, Mode mode, CancellationToken ct)
    {
        var rows = new List<SnmpValue>();
        var current = root;
        var first = true;
        while (rows.Count < MaxWalkRows)
        {
            IReadOnlyList<SnmpValue> answer;
            try
            {
                // Each request carries one varbind, the last OID seen, so a bulk request returns
                // at most MaxRepetitions rows.
                answer = await RequestAsync(session, new[] { current }, mode, ct).ConfigureAwait(false);
            }
            catch (SnmpRefusedException ex) when (!ex.Auth && !first && session.Endpoint.Credential.Version == SnmpVersion.V1)
            {
                // v1 ends a subtree with noSuchName rather than endOfMibView -- a refusal on CONTINUING
                // (not on the root) is the end of the subtree, not a printer gone.
                break;
            }
            // Only the root request counts as first; a v1 refusal there still propagates as an
            // error.
            first = false;
            if (answer.Count == 0)
                break;
            var any = false;
            foreach (var v in answer)
            {
                // Missing covers endOfMibView, so a v2c or v3 device that runs off the end of its
                // MIB also ends the walk here.
                if (v.IsMissing || Oids.Suffix(v.Oid, root) is null)
                    return rows;             // left the subtree
                if (string.Equals(v.Oid, current, StringComparison.Ordinal))
                    return rows;             // a GET-NEXT that cannot advance would loop forever
                rows.Add(v);
                current = v.Oid;
                any = true;
                // One bulk reply can hold up to MaxRepetitions rows, so the cap is checked per
                // row; the result never exceeds MaxWalkRows.
                if (rows.Count >= MaxWalkRows)
                    break;
            }
            if (!any)
                break;
        }
        return rows;
    }

    private static async Task<Session> OpenAsync(SnmpEndpoint endpoint, CancellationToken ct)
    {
        IPAddress address;
        try
        {
            if (IPAddress.TryParse(endpoint.Host, out var literal))
                address = literal;
            else
            {
                var addresses = await Dns.GetHostAddressesAsync(endpoint.Host, ct).ConfigureAwait(false);
                // IPv4 is preferred, then IPv6; a name with neither counts as unreachable.
                address = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
                          ?? addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetworkV6)
                          ?? throw new SnmpUnreachableException($"{endpoint.Host}: the name does not resolve.");
            }
        }
        catch (SocketException ex)
        {
            // A resolver failure is reported as unreachable, the same as a name with no usable
            // address.
            throw new SnmpUnreachableException($"{endpoint.Host}: the name does not resolve.", ex);
        }

        var session = new Session
        {
            Endpoint = endpoint,
            Address = new IPEndPoint(address, endpoint.Port),
            Privacy = endpoint.Credential.Version == SnmpVersion.V3 ? BuildPrivacy(endpoint.Credential) : null,
        };

        // SNMPv3 discovery: a USM request needs the printer's engine id/boots/time even to
        // be authenticated -- ask once, with the unknown ids, as an SNMPv3 speaker expects.
        if (endpoint.Credential.Version == SnmpVersion.V3)
        {
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Discovery gets a single attempt bounded by the endpoint timeout, with no
                // retries.
                cts.CancelAfter(endpoint.Timeout);
                session.Report = await Messenger
                    .GetNextDiscovery(SnmpType.GetRequestPdu)
                    .GetResponseAsync(session.Address, cts.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (IsTimeout(ex, ct))
            {
                throw new SnmpUnreachableException($"{endpoint.Host}: no answer to the SNMPv3 discovery.", ex);
            }
            catch (SocketException ex)
            {
                throw new SnmpUnreachableException($"{endpoint.Host}: {ex.SocketErrorCode}.", ex);
            }
            catch (Exception ex) when (ex is not OperationCanceledException and not SnmpUnreachableException and not SnmpRefusedException)
            {
                // The discovery REPORT is a raw reply: it bypasses RequestAsync's decode guard, so a garbled or unexpected report
                // PDU must not escape as a bare type on the one request every v3 printer makes first.
                throw new SnmpRefusedException($"{endpoint.Host}: the SNMPv3 discovery answer could not be read ({ex.GetType().Name}).", ex);
            }
        }
        return session;
    }

    /// <summary>
    /// The SNMPv3 credential as a SharpSnmpLib privacy provider (with its authentication provider).
    /// </summary>
    private static IPrivacyProvider BuildPrivacy(SnmpCredential c)
    {
        // A missing password becomes an empty OctetString rather than null.
        IAuthenticationProvider auth = c.Auth switch
        {
            SnmpAuth.None => DefaultAuthenticationProvider.Instance,
            SnmpAuth.MD5 => new MD5AuthenticationProvider(new OctetString(c.AuthPassword ?? "")),
            SnmpAuth.SHA1 => new SHA1AuthenticationProvider(new OctetString(c.AuthPassword ?? "")),
            SnmpAuth.SHA256 => new SHA256AuthenticationProvider(new OctetString(c.AuthPassword ?? "")),
            SnmpAuth.SHA384 => new SHA384AuthenticationProvider(new OctetString(c.AuthPassword ?? "")),
            SnmpAuth.SHA512 => new SHA512AuthenticationProvider(new OctetString(c.AuthPassword ?? "")),
            _ => throw new SnmpRefusedException("Unsupported SNMPv3 authentication protocol.")
        };
        var priv = new OctetString(c.PrivPassword ?? "");
        return c.Priv switch
        {
            SnmpPriv.None => new DefaultPrivacyProvider(auth),
            SnmpPriv.DES => new DESPrivacyProvider(priv, auth),
            SnmpPriv.AES128 => new AESPrivacyProvider(priv, auth),
            SnmpPriv.AES192 => new AES192PrivacyProvider(priv, auth),
            SnmpPriv.AES256 => new AES256PrivacyProvider(priv, auth),
            _ => throw new SnmpRefusedException("Unsupported SNMPv3 privacy protocol.")
        };
    }

    private static async Task<IReadOnlyList<SnmpValue>> RequestAsync(
        Session s, IReadOnlyList<string> oids, Mode mode, CancellationToken ct)
    {
        var vars = oids.Select(o => new Variable(new ObjectIdentifier(Oids.Normalize(o)))).ToList();
        var cred = s.Endpoint.Credential;
        Exception? last = null;
        var timeWindowRetried = false;
        // The loop makes Retries + 1 attempts; for example, Retries = 2 sends up to three times.
        for (var attempt = 0; attempt <= s.Endpoint.Retries; attempt++)
        {
            // Caller cancellation is checked before each attempt, while each attempt gets its own
            // timeout below.
            ct.ThrowIfCancellationRequested();
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(s.Endpoint.Timeout);
                var user = new OctetString(cred.UserName ?? "");
                // For v3 this is unused; anything other than v1 is sent as v2c.
                var versionCode = cred.Version == SnmpVersion.V1 ? VersionCode.V1 : VersionCode.V2;
                var community = new OctetString(cred.Community ?? "");
                var message = cred.Version == SnmpVersion.V3
                    ? mode switch
                    {
                        Mode.Get => (ISnmpMessage)new GetRequestMessage(
                            VersionCode.V3, Messenger.NextMessageId, Messenger.NextRequestId,
                            user, vars, s.Privacy!, Messenger.MaxMessageSize, s.Report),
                        Mode.Next => new GetNextRequestMessage(
                            VersionCode.V3, Messenger.NextMessageId, Messenger.NextRequestId,
                            user, vars, s.Privacy!, Messenger.MaxMessageSize, s.Report),
                        _ => new GetBulkRequestMessage(
                            VersionCode.V3, Messenger.NextMessageId, Messenger.NextRequestId,
                            user, 0, MaxRepetitions, vars, s.Privacy!, Messenger.MaxMessageSize, s.Report),
                    }
                    : mode switch
                    {
                        Mode.Get => new GetRequestMessage(Messenger.NextRequestId, versionCode, community, vars),
                        Mode.Next => new GetNextRequestMessage(Messenger.NextRequestId, versionCode, community, vars),
                        _ => new GetBulkRequestMessage(Messenger.NextRequestId, versionCode, community, 0, MaxRepetitions, vars),
                    };
                var reply = await message.GetResponseAsync(s.Address, cts.Token).ConfigureAwait(false);
                if (reply is ReportMessage report)
                {
                    // The message is rebuilt on every pass from s.Report, so storing the report
                    // here is what puts the fresh engine boots and time into the retry.
                    s.Report = report;
                    // A report with no variables gives an empty type, which falls through to the
                    // generic refusal text.
                    var type = report.Pdu().Variables.FirstOrDefault()?.Id.ToString().TrimStart('.') ?? "";
                    if (type == "1.3.6.1.6.3.15.1.1.2.0" && !timeWindowRetried)
                    {
                        // Outside the printer's time window: the report carries fresh engine
                        // boots/time, so retry once with it.
                        timeWindowRetried = true;
                        // Undo the increment so the time-window retry does not use up one of the
                        // configured retries; timeWindowRetried allows it only once per request.
                        attempt--;
                        continue;
                    }
                    // Marked auth, so GetAsync's per-OID retry and WalkAsync's bulk fallback,
                    // which both filter on !Auth, let this pass straight up.
                    throw new SnmpRefusedException(DescribeReport(type), auth: true);
                }
                var pdu = reply.Pdu();
                // A non-zero error-status must be an error, never a zero-row success.
                if (pdu.ErrorStatus.ToInt32() != 0)
                    throw new SnmpRefusedException($"The device answered with the SNMP error {pdu.ErrorStatus} (index {pdu.ErrorIndex}).");
                // Only an answer counts as a sign of life for the bulk fallback.
                LastResponse[Key(s.Endpoint)] = DateTime.UtcNow;
                return pdu.Variables.Select(Convert).ToList();
            }
            catch (Exception ex) when (IsTimeout(ex, ct))
            {
                // A timeout and a socket error are the only failures that are retried; all the
                // others end the request at once.
                last = ex;
            }
            catch (SnmpRefusedException)
            {
                throw;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (SocketException ex)
            {
                last = ex;
            }
            catch (ErrorException ex)
            {
                // SharpSnmpLib's own error exception -- a report of failure, not silence
                throw new SnmpRefusedException("The device answered with an SNMP error: " + ex.Message, ex);
            }
            catch (Exception ex) when (ex is not SnmpUnreachableException)
            {
                // The device DID answer, but the answer could not be decoded -- retrying would only
                // repeat that, so report it as a refusal, never as a zero-row success.
                throw new SnmpRefusedException($"The device sent an answer that could not be read ({ex.GetType().Name}).", ex);
            }
        }
        // Reached only when every attempt timed out or hit a socket error; last holds the final
        // cause.
        throw new SnmpUnreachableException($"{s.Endpoint.Host}:{s.Endpoint.Port}: no answer.", last);
    }

    /// <summary>Our own timeout (not the caller's cancellation) surfaces as one of these.</summary>
    private static bool IsTimeout(Exception ex, CancellationToken outer) =>
        !outer.IsCancellationRequested
        && (ex is OperationCanceledException or Lextm.SharpSnmpLib.Messaging.TimeoutException or System.TimeoutException);

    /// <summary>The USM errors a printer reports, in words a user can act on (not a raw OID).</summary>
    private static string DescribeReport(string oid) => oid switch
    {
        "1.3.6.1.6.3.15.1.1.3.0" => "SNMPv3: the user name is not known to the printer.",
        "1.3.6.1.6.3.15.1.1.5.0" => "SNMPv3: the authentication password is wrong (or the protocol does not match).",
        "1.3.6.1.6.3.15.1.1.1.0" => "SNMPv3: the printer does not support the security level.",
        "1.3.6.1.6.3.15.1.1.2.0" => "SNMPv3: the message was outside the printer's time window; try again.",
        "1.3.6.1.6.3.15.1.1.6.0" => "SNMPv3: the privacy password or protocol is wrong (the printer could not decrypt the request).",
        _ => "SNMPv3: the printer refused the request (" + oid + ")."
    };

    /// <summary>
    /// An OCTET STRING as a value: printable UTF-8 text (without NUL/space padding) when it decodes
    /// cleanly, otherwise no text; the raw octets are always kept.
    /// </summary>
    public static SnmpValue FromOctets(string oid, OctetString o)
    {
        var raw = o.GetRaw();
        string text;
        // If decoding throws, the text stays empty and the value is treated as binary.
        try { text = o.ToString(System.Text.Encoding.UTF8).Trim('\0', ' '); }
        catch
        {
            text = "";
        }
        // Control characters other than \t \n \r, or an undecodable sequence, make the value binary.
        var isText = text.Length > 0 && text.All(c => !char.IsControl(c) || c is '\t' or '\n' or '\r') && !text.Contains('\uFFFD');
        // The raw octets are stored whatever the text check decides.
        return new SnmpValue(oid, SnmpValueKind.OctetString, 0, isText ? text : "", raw);
    }

    private static SnmpValue Convert(Variable v)
    {
        var oid = v.Id.ToString().TrimStart('.');
        ISnmpData d = v.Data;
        return d.TypeCode switch
        {
            SnmpType.Integer32 => new SnmpValue(oid, SnmpValueKind.Integer, ((Integer32)d).ToInt32(), ""),
            SnmpType.Counter32 => new SnmpValue(oid, SnmpValueKind.Counter, ((Counter32)d).ToUInt32(), ""),
            SnmpType.Counter64 => new SnmpValue(oid, SnmpValueKind.Counter, unchecked((long)((Counter64)d).ToUInt64()), ""),
            SnmpType.Gauge32 => new SnmpValue(oid, SnmpValueKind.Gauge, ((Gauge32)d).ToUInt32(), ""),
            SnmpType.TimeTicks => new SnmpValue(oid, SnmpValueKind.TimeTicks, ((TimeTicks)d).ToUInt32(), ""),
            SnmpType.OctetString => FromOctets(oid, (OctetString)d),
            SnmpType.ObjectIdentifier => new SnmpValue(oid, SnmpValueKind.ObjectId, 0, ((ObjectIdentifier)d).ToString()!.TrimStart('.')),
            SnmpType.IPAddress => new SnmpValue(oid, SnmpValueKind.IpAddress, 0, ((IP)d).ToIPAddress()!.ToString()),
            SnmpType.NoSuchInstance or SnmpType.NoSuchObject or SnmpType.EndOfMibView
                => new SnmpValue(oid, SnmpValueKind.Missing, 0, ""),
            _ => new SnmpValue(oid, SnmpValueKind.Other, 0, d.ToString() ?? "")
        };
    }

    private enum Mode { Get, Next, Bulk }
}
