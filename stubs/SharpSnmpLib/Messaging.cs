// Stands in for Lextm.SharpSnmpLib.Messaging: SNMPv1/v2c/v3 (USM) messages sent and answered over UDP.
using System.Net;
using System.Net.Sockets;
using Lextm.SharpSnmpLib.Security;

namespace Lextm.SharpSnmpLib.Messaging;

/// <summary>
/// The request classes wrap an SnmpPdu in SnmpMessage. Its GetResponseAsync encodes the message,
/// sends it on one UDP socket and parses replies until one matches the message id or request id.
/// For v1/v2c the encoding adds the community; for v3 it adds a USM header, lets the privacy
/// provider encrypt the scoped PDU when it returns ciphertext, and writes the digest into a zeroed
/// slot. v3 answers are digest-checked and decrypted, and reports become ReportMessage. A later
/// request takes the report's engine id, boots and time through its report argument, with time
/// advanced by the seconds since the report arrived.
/// </summary>
public sealed class ErrorException(string message) : Exception(message);

public sealed class TimeoutException(string message) : Exception(message);

public interface ISnmpMessage
{
	SnmpPdu Pdu();
	/// <summary>Sends the message and waits for the answer with the same request id (v1/v2c) or message id (v3).</summary>
	Task<ISnmpMessage> GetResponseAsync(IPEndPoint receiver, CancellationToken token);
}

public sealed class SnmpPdu(SnmpType type, int requestId, int errorStatus, int errorIndex, IList<Variable> variables)
{
	public SnmpType TypeCode => type;
	public int RequestId => requestId;
	public Integer32 ErrorStatus { get; } = new(errorStatus);
	public Integer32 ErrorIndex { get; } = new(errorIndex);
	public IList<Variable> Variables => variables;

	internal byte[] ToBytes() => Ber.Tlv(type, [.. Ber.Int(requestId), .. Ber.Int(errorStatus), .. Ber.Int(errorIndex),
		.. Ber.Seq(variables.Select(v => Ber.Seq(v.Id.ToBytes(), v.Data.ToBytes())).ToArray())]);
}

public static class Messenger
{
	private static int _messageId = new Random().Next(1, 1 << 24), _requestId = new Random().Next(1, 1 << 24);
	public static int NextMessageId => Interlocked.Increment(ref _messageId);
	public static int NextRequestId => Interlocked.Increment(ref _requestId);
	public static int MaxMessageSize => 0xFFE3;

	/// <summary>An SNMPv3 request without user or engine: the agent answers with a report carrying its engine id, boots and time.</summary>
	public static ISnmpMessage GetNextDiscovery(SnmpType type) => new SnmpMessage(VersionCode.V3, NextMessageId, new OctetString(""),
		new SnmpPdu(type, NextRequestId, 0, 0, []), new DefaultPrivacyProvider(DefaultAuthenticationProvider.Instance), MaxMessageSize, null);
}

public class SnmpMessage : ISnmpMessage
{
	private readonly VersionCode _version;
	private readonly int _messageId, _maxSize;
	private readonly OctetString _name;
	private readonly SnmpPdu _pdu;
	private readonly IPrivacyProvider? _privacy;
	private readonly DateTime _received = DateTime.UtcNow;
	internal byte[] EngineId { get; init; } = [];
	internal int Boots { get; init; }
	internal int Time { get; init; }

	internal SnmpMessage(VersionCode version, int messageId, OctetString name, SnmpPdu pdu,
		IPrivacyProvider? privacy = null, int maxSize = 0, ISnmpMessage? report = null)
	{
		(_version, _messageId, _name, _pdu, _privacy, _maxSize) = (version, messageId, name, pdu, privacy, maxSize);
		if (report is SnmpMessage r)
			(EngineId, Boots, Time) = (r.EngineId, r.Boots, r.Time + (int)(DateTime.UtcNow - r._received).TotalSeconds);
	}

	public SnmpPdu Pdu() => _pdu;

	public async Task<ISnmpMessage> GetResponseAsync(IPEndPoint receiver, CancellationToken token)
	{
		var bytes = ToBytes();
		using var udp = new UdpClient(receiver.AddressFamily);
		using var _ = token.Register(udp.Close);
		try
		{
			udp.Connect(receiver);
			await udp.SendAsync(bytes, bytes.Length).ConfigureAwait(false);
			while (true)
			{
				var reply = Parse((await udp.ReceiveAsync().ConfigureAwait(false)).Buffer, _privacy);
				if (_version == VersionCode.V3 ? reply._messageId == _messageId : reply._pdu.RequestId == _pdu.RequestId)
					return reply;
			}
		}
		catch (Exception) when (token.IsCancellationRequested)
		{
			throw new OperationCanceledException(token);
		}
	}

	private byte[] ToBytes()
	{
		var pdu = _pdu.ToBytes();
		if (_version != VersionCode.V3)
			return Ber.Seq(Ber.Int((int)_version), _name.ToBytes(), pdu);
		var auth = _privacy!.AuthenticationProvider;
		var scoped = Ber.Seq(Ber.Tlv(SnmpType.OctetString, EngineId), Ber.Tlv(SnmpType.OctetString, []), pdu);
		var flags = 4 | (auth.DigestLength > 0 ? 1 : 0);
		if (_privacy.Encrypt(scoped, EngineId, Boots, Time, out var salt) is { } secret)
			(scoped, flags) = (Ber.Tlv(SnmpType.OctetString, secret), flags | 2);
		var priv = Ber.Tlv(SnmpType.OctetString, salt);
		var usm = Ber.Seq(Ber.Tlv(SnmpType.OctetString, EngineId), Ber.Int(Boots), Ber.Int(Time), _name.ToBytes(),
			Ber.Tlv(SnmpType.OctetString, new byte[auth.DigestLength]), priv);
		var message = Ber.Seq(Ber.Int(3), Ber.Seq(Ber.Int(_messageId), Ber.Int(_maxSize), Ber.Tlv(SnmpType.OctetString, [(byte)flags]), Ber.Int(3)),
			Ber.Tlv(SnmpType.OctetString, usm), scoped);
		// The digest is taken over the whole message with zeros where it goes (RFC 3414 6.3.1).
		if (auth.DigestLength > 0)
			auth.ComputeHash(EngineId, message).CopyTo(message, message.Length - scoped.Length - priv.Length - auth.DigestLength);
		return message;
	}

	private static SnmpMessage Parse(byte[] b, IPrivacyProvider? privacy)
	{
		var p = 0;
		Ber.Header(b, ref p);
		var version = (VersionCode)((Integer32)Ber.Read(b, ref p)).ToInt32();
		if (version != VersionCode.V3)
		{
			var community = (OctetString)Ber.Read(b, ref p);
			return Make(version, 0, community, Ber.Read(b, ref p), [], 0, 0);
		}
		var global = ((Sequence)Ber.Read(b, ref p)).Items;
		var usm = ((Sequence)Ber.Parse(((OctetString)Ber.Read(b, ref p)).GetRaw())).Items;
		var usmEnd = p;
		var scoped = Ber.Read(b, ref p);
		var flags = ((OctetString)global[2]).GetRaw()[0];
		var engine = ((OctetString)usm[0]).GetRaw();
		int boots = ((Integer32)usm[1]).ToInt32(), time = ((Integer32)usm[2]).ToInt32();
		byte[] digest = ((OctetString)usm[4]).GetRaw(), salt = ((OctetString)usm[5]).GetRaw();
		if ((flags & 1) != 0)
		{
			var auth = privacy?.AuthenticationProvider ?? DefaultAuthenticationProvider.Instance;
			var copy = (byte[])b.Clone();
			Array.Clear(copy, usmEnd - salt.Length - 2 - digest.Length, digest.Length);
			if (auth.DigestLength != digest.Length || !auth.ComputeHash(engine, copy).SequenceEqual(digest))
				throw new ErrorException("The SNMPv3 answer failed authentication.");
		}
		if ((flags & 2) != 0)
			scoped = Ber.Parse(privacy!.Decrypt(((OctetString)scoped).GetRaw(), engine, boots, time, salt));
		return Make(version, ((Integer32)global[0]).ToInt32(), (OctetString)usm[3], ((Sequence)scoped).Items[2], engine, boots, time);
	}

	private static SnmpMessage Make(VersionCode version, int messageId, OctetString name, ISnmpData data, byte[] engine, int boots, int time)
	{
		var items = ((Sequence)data).Items;
		var pdu = new SnmpPdu(data.TypeCode, ((Integer32)items[0]).ToInt32(), ((Integer32)items[1]).ToInt32(), ((Integer32)items[2]).ToInt32(),
			((Sequence)items[3]).Items.Select(v => ((Sequence)v).Items).Select(v => new Variable((ObjectIdentifier)v[0], v[1])).ToList());
		return data.TypeCode == SnmpType.ReportPdu
			? new ReportMessage(version, messageId, name, pdu) { EngineId = engine, Boots = boots, Time = time }
			: new SnmpMessage(version, messageId, name, pdu) { EngineId = engine, Boots = boots, Time = time };
	}
}

public sealed class ReportMessage : SnmpMessage
{
	internal ReportMessage(VersionCode version, int messageId, OctetString name, SnmpPdu pdu) : base(version, messageId, name, pdu) { }
}

public sealed class GetRequestMessage : SnmpMessage
{
	public GetRequestMessage(int requestId, VersionCode version, OctetString community, IList<Variable> variables)
		: base(version, 0, community, new SnmpPdu(SnmpType.GetRequestPdu, requestId, 0, 0, variables)) { }

	public GetRequestMessage(VersionCode version, int messageId, int requestId, OctetString userName, IList<Variable> variables,
		IPrivacyProvider privacy, int maxMessageSize, ISnmpMessage? report)
		: base(version, messageId, userName, new SnmpPdu(SnmpType.GetRequestPdu, requestId, 0, 0, variables), privacy, maxMessageSize, report) { }
}

public sealed class GetNextRequestMessage : SnmpMessage
{
	public GetNextRequestMessage(int requestId, VersionCode version, OctetString community, IList<Variable> variables)
		: base(version, 0, community, new SnmpPdu(SnmpType.GetNextRequestPdu, requestId, 0, 0, variables)) { }

	public GetNextRequestMessage(VersionCode version, int messageId, int requestId, OctetString userName, IList<Variable> variables,
		IPrivacyProvider privacy, int maxMessageSize, ISnmpMessage? report)
		: base(version, messageId, userName, new SnmpPdu(SnmpType.GetNextRequestPdu, requestId, 0, 0, variables), privacy, maxMessageSize, report) { }
}

/// <summary>GET-BULK: non-repeaters and max-repetitions take the places of error status and index.</summary>
public sealed class GetBulkRequestMessage : SnmpMessage
{
	public GetBulkRequestMessage(int requestId, VersionCode version, OctetString community, int nonRepeaters, int maxRepetitions, IList<Variable> variables)
		: base(version, 0, community, new SnmpPdu(SnmpType.GetBulkRequestPdu, requestId, nonRepeaters, maxRepetitions, variables)) { }

	public GetBulkRequestMessage(VersionCode version, int messageId, int requestId, OctetString userName, int nonRepeaters, int maxRepetitions,
		IList<Variable> variables, IPrivacyProvider privacy, int maxMessageSize, ISnmpMessage? report)
		: base(version, messageId, userName, new SnmpPdu(SnmpType.GetBulkRequestPdu, requestId, nonRepeaters, maxRepetitions, variables),
			privacy, maxMessageSize, report) { }
}
