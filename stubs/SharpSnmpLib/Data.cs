// Stands in for Lextm.SharpSnmpLib: the SNMP data types and their BER encoding.
using System.Net;
using System.Text;

namespace Lextm.SharpSnmpLib;

/// <summary>
/// Holds SNMP values as a type tag plus BER content octets: Ber.Read turns a tag-length-value
/// buffer into the matching class, reading sequences and PDUs recursively through Sequence, and
/// ToBytes wraps the content again with Ber.Tlv.
/// </summary>
public enum SnmpType
{
	Integer32 = 0x02, OctetString = 0x04, Null = 0x05, ObjectIdentifier = 0x06, Sequence = 0x30,
	IPAddress = 0x40, Counter32 = 0x41, Gauge32 = 0x42, TimeTicks = 0x43, Counter64 = 0x46,
	NoSuchObject = 0x80, NoSuchInstance = 0x81, EndOfMibView = 0x82,
	GetRequestPdu = 0xA0, GetNextRequestPdu = 0xA1, ResponsePdu = 0xA2, GetBulkRequestPdu = 0xA5, ReportPdu = 0xA8,
}

public enum VersionCode { V1 = 0, V2 = 1, V3 = 3 }

public interface ISnmpData
{
	SnmpType TypeCode { get; }
	byte[] ToBytes();
}

/// <summary>A value as its type and BER content octets.</summary>
public abstract class SnmpData(SnmpType type, byte[] raw) : ISnmpData
{
	internal byte[] Raw => raw;
	public SnmpType TypeCode => type;
	public byte[] ToBytes() => Ber.Tlv(type, raw);
}

public sealed class Integer32(int value) : SnmpData(SnmpType.Integer32, Ber.IntBytes(value))
{
	internal Integer32(byte[] raw) : this((int)Ber.ToLong(raw, true)) { }
	public int ToInt32() => value;
	public override string ToString() => value.ToString();
}

/// <summary>
/// In this stub Counter32, Gauge32, TimeTicks, Counter64 and IP can only be built from received
/// content octets, whereas the library also gives them public constructors taking a number or an
/// IPAddress.
/// </summary>
public sealed class Counter32 : SnmpData
{
	internal Counter32(byte[] raw) : base(SnmpType.Counter32, raw) { }
	public uint ToUInt32() => (uint)Ber.ToLong(Raw, false);
	public override string ToString() => ToUInt32().ToString();
}

public sealed class Gauge32 : SnmpData
{
	internal Gauge32(byte[] raw) : base(SnmpType.Gauge32, raw) { }
	public uint ToUInt32() => (uint)Ber.ToLong(Raw, false);
	public override string ToString() => ToUInt32().ToString();
}

public sealed class TimeTicks : SnmpData
{
	internal TimeTicks(byte[] raw) : base(SnmpType.TimeTicks, raw) { }
	public uint ToUInt32() => (uint)Ber.ToLong(Raw, false);
	public override string ToString() => ToUInt32().ToString();
}

public sealed class Counter64 : SnmpData
{
	internal Counter64(byte[] raw) : base(SnmpType.Counter64, raw) { }
	public ulong ToUInt64() => (ulong)Ber.ToLong(Raw, false);
	public override string ToString() => ToUInt64().ToString();
}

public sealed class IP : SnmpData
{
	internal IP(byte[] raw) : base(SnmpType.IPAddress, raw) { }
	public IPAddress ToIPAddress() => new(Raw);
	public override string ToString() => ToIPAddress().ToString();
}

public sealed class OctetString : SnmpData
{
	public OctetString(string text) : base(SnmpType.OctetString, Encoding.UTF8.GetBytes(text)) { }
	internal OctetString(byte[] raw) : base(SnmpType.OctetString, raw) { }
	public byte[] GetRaw() => Raw;
	public string ToString(Encoding encoding) => encoding.GetString(Raw);
	public override string ToString() => ToString(Encoding.UTF8);
}

public sealed class ObjectIdentifier : SnmpData
{
	public ObjectIdentifier(string text) : base(SnmpType.ObjectIdentifier, Encode(text.TrimStart('.').Split('.').Select(ulong.Parse).ToArray())) { }
	internal ObjectIdentifier(byte[] raw) : base(SnmpType.ObjectIdentifier, raw) { }

	private static byte[] Encode(ulong[] arcs)
	{
		var bytes = new List<byte>();
		foreach (var arc in arcs.Skip(2).Prepend(arcs[0] * 40 + arcs[1]))
		{
			var at = bytes.Count;
			bytes.Add((byte)(arc & 0x7F));
			for (var n = arc >> 7; n > 0; n >>= 7)
				bytes.Insert(at, (byte)(0x80 | n & 0x7F));
		}
		return bytes.ToArray();
	}

	public override string ToString()
	{
		var arcs = new List<ulong>();
		ulong n = 0;
		foreach (var b in Raw)
		{
			n = n << 7 | (b & 0x7Fu);
			if (b < 0x80) { arcs.Add(n); n = 0; }
		}
		if (arcs.Count == 0) return "";
		var first = Math.Min(arcs[0] / 40, 2);
		arcs[0] -= first * 40;
		return first + "." + string.Join(".", arcs);
	}
}

/// <summary>NULL, noSuchObject, noSuchInstance, endOfMibView, or a type not read here (shown as hex).</summary>
public sealed class Null : SnmpData
{
	/// <summary>
	/// noSuchObject, noSuchInstance, endOfMibView and any tag not read here all come back as Null
	/// keeping their TypeCode, unlike the library, which gives those three exceptions classes of
	/// their own.
	/// </summary>
	internal Null(SnmpType type = SnmpType.Null, byte[]? raw = null) : base(type, raw ?? []) { }
	public override string ToString() => BitConverter.ToString(Raw);
}

internal sealed class Sequence : SnmpData
{
	public Sequence(SnmpType type, byte[] raw) : base(type, raw)
	{
		for (var p = 0; p < raw.Length;)
			Items.Add(Ber.Read(raw, ref p));
	}
	public List<ISnmpData> Items { get; } = [];
}

public sealed class Variable(ObjectIdentifier id, ISnmpData data)
{
	public Variable(ObjectIdentifier id) : this(id, new Null()) { }
	public ObjectIdentifier Id => id;
	public ISnmpData Data => data;
}

internal static class Ber
{
	public static byte[] Tlv(SnmpType tag, byte[] content)
	{
		var n = content.Length;
		byte[] len = n < 0x80 ? [(byte)n] : n < 0x100 ? [0x81, (byte)n] : [0x82, (byte)(n >> 8), (byte)n];
		return [(byte)tag, .. len, .. content];
	}

	public static byte[] Seq(params byte[][] items) => Tlv(SnmpType.Sequence, items.SelectMany(x => x).ToArray());

	public static byte[] Int(long v) => Tlv(SnmpType.Integer32, IntBytes(v));

	/// <summary>Two's complement, big-endian, in the fewest octets.</summary>
	public static byte[] IntBytes(long v)
	{
		var b = new byte[8];
		for (var i = 0; i < 8; i++)
			b[i] = (byte)(v >> (56 - 8 * i));
		var s = 0;
		while (s < 7 && (b[s] == 0 && b[s + 1] < 0x80 || b[s] == 0xFF && b[s + 1] >= 0x80))
			s++;
		return b.Skip(s).ToArray();
	}

	public static long ToLong(byte[] raw, bool signed)
	{
		long v = signed && raw.Length > 0 && raw[0] >= 0x80 ? -1 : 0;
		foreach (var x in raw)
			v = v << 8 | x;
		return v;
	}

	/// <summary>Reads a tag and length at <paramref name="p"/> and leaves it at the content.</summary>
	public static (SnmpType Tag, int Length) Header(byte[] b, ref int p)
	{
		var tag = (SnmpType)b[p++];
		int len = b[p++];
		if (len > 0x80)
		{
			var n = len & 0x7F;
			len = 0;
			while (n-- > 0)
				len = len << 8 | b[p++];
		}
		if (len < 0 || p + len > b.Length)
			throw new FormatException("BER length runs past the end of the message.");
		return (tag, len);
	}

	public static ISnmpData Parse(byte[] b)
	{
		var p = 0;
		return Read(b, ref p);
	}

	public static ISnmpData Read(byte[] b, ref int p)
	{
		var (tag, len) = Header(b, ref p);
		var raw = new byte[len];
		Array.Copy(b, p, raw, 0, len);
		p += len;
		return tag switch
		{
			SnmpType.Integer32 => new Integer32(raw),
			SnmpType.OctetString => new OctetString(raw),
			SnmpType.ObjectIdentifier => new ObjectIdentifier(raw),
			SnmpType.IPAddress => new IP(raw),
			SnmpType.Counter32 => new Counter32(raw),
			SnmpType.Gauge32 => new Gauge32(raw),
			SnmpType.TimeTicks => new TimeTicks(raw),
			SnmpType.Counter64 => new Counter64(raw),
			SnmpType.Sequence or >= SnmpType.GetRequestPdu => new Sequence(tag, raw),
			_ => new Null(tag, raw),
		};
	}
}
