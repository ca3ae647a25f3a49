// Stands in for Lextm.SharpSnmpLib.Security: SNMPv3 USM authentication (RFC 3414/7860) and privacy (RFC 3414/3826).
using System.Security.Cryptography;

namespace Lextm.SharpSnmpLib.Security;

public interface IAuthenticationProvider
{
	/// <summary>Octets of the truncated HMAC in msgAuthenticationParameters; 0 without authentication.</summary>
	int DigestLength { get; }
	byte[] Hash(byte[] data);
	/// <summary>A password turned into a key localized to the engine (RFC 3414 A.2).</summary>
	byte[] PasswordToKey(byte[] password, byte[] engineId);
	byte[] ComputeHash(byte[] engineId, byte[] message);
}

public sealed class DefaultAuthenticationProvider : IAuthenticationProvider
{
	public static DefaultAuthenticationProvider Instance { get; } = new();
	public int DigestLength => 0;
	public byte[] Hash(byte[] data) => throw new NotSupportedException("SNMPv3 privacy needs an authentication protocol.");
	public byte[] PasswordToKey(byte[] password, byte[] engineId) => Hash(password);
	public byte[] ComputeHash(byte[] engineId, byte[] message) => Hash(message);
}

public abstract class HashAuthenticationProvider(OctetString phrase, Func<HashAlgorithm> hash, Func<byte[], HMAC> hmac, int length)
	: IAuthenticationProvider
{
	private (byte[] Engine, byte[] Key)? _key;
	public int DigestLength => length;

	public byte[] Hash(byte[] data)
	{
		using var h = hash();
		return h.ComputeHash(data);
	}

	public byte[] PasswordToKey(byte[] password, byte[] engineId)
	{
		if (password.Length == 0)
			throw new ArgumentException("An SNMPv3 password is empty.");
		var stretched = new byte[1048576];
		for (var i = 0; i < stretched.Length; i++)
			stretched[i] = password[i % password.Length];
		var ku = Hash(stretched);
		return Hash([.. ku, .. engineId, .. ku]);
	}

	public byte[] ComputeHash(byte[] engineId, byte[] message)
	{
		if (_key is not { } k || !k.Engine.SequenceEqual(engineId))
			_key = k = (engineId, PasswordToKey(phrase.GetRaw(), engineId));
		using var h = hmac(k.Key);
		return h.ComputeHash(message).Take(length).ToArray();
	}
}

public sealed class MD5AuthenticationProvider(OctetString phrase)
	: HashAuthenticationProvider(phrase, MD5.Create, k => new HMACMD5(k), 12);

public sealed class SHA1AuthenticationProvider(OctetString phrase)
	: HashAuthenticationProvider(phrase, SHA1.Create, k => new HMACSHA1(k), 12);

public sealed class SHA256AuthenticationProvider(OctetString phrase)
	: HashAuthenticationProvider(phrase, SHA256.Create, k => new HMACSHA256(k), 24);

public sealed class SHA384AuthenticationProvider(OctetString phrase)
	: HashAuthenticationProvider(phrase, SHA384.Create, k => new HMACSHA384(k), 32);

public sealed class SHA512AuthenticationProvider(OctetString phrase)
	: HashAuthenticationProvider(phrase, SHA512.Create, k => new HMACSHA512(k), 48);

public interface IPrivacyProvider
{
	IAuthenticationProvider AuthenticationProvider { get; }
	/// <summary>Encrypts a scoped PDU, giving msgPrivacyParameters in <paramref name="salt"/>; null without privacy.</summary>
	byte[]? Encrypt(byte[] data, byte[] engineId, int boots, int time, out byte[] salt);
	byte[] Decrypt(byte[] data, byte[] engineId, int boots, int time, byte[] salt);
}

public sealed class DefaultPrivacyProvider(IAuthenticationProvider auth) : IPrivacyProvider
{
	public IAuthenticationProvider AuthenticationProvider => auth;

	public byte[]? Encrypt(byte[] data, byte[] engineId, int boots, int time, out byte[] salt)
	{
		salt = [];
		return null;
	}

	public byte[] Decrypt(byte[] data, byte[] engineId, int boots, int time, byte[] salt) =>
		throw new NotSupportedException("An encrypted answer to a request without privacy.");
}

/// <summary>A privacy key localized with the authentication hash, extended by hashing when short (as net-snmp does).</summary>
public abstract class CipherPrivacyProvider(OctetString phrase, IAuthenticationProvider auth, int keyLength) : IPrivacyProvider
{
	private static long _salt = new Random().Next();
	private (byte[] Engine, byte[] Key)? _key;
	public IAuthenticationProvider AuthenticationProvider => auth;
	protected int KeyLength => keyLength;

	protected byte[] Key(byte[] engineId)
	{
		if (_key is not { } k || !k.Engine.SequenceEqual(engineId))
		{
			var key = auth.PasswordToKey(phrase.GetRaw(), engineId);
			while (key.Length < keyLength)
				key = [.. key, .. auth.Hash(key)];
			_key = k = (engineId, key);
		}
		return k.Key;
	}

	protected static long NextSalt() => Interlocked.Increment(ref _salt);

	protected static byte[] BigEndian(long v, int n) => Enumerable.Range(0, n).Select(i => (byte)(v >> 8 * (n - 1 - i))).ToArray();

	public abstract byte[]? Encrypt(byte[] data, byte[] engineId, int boots, int time, out byte[] salt);
	public abstract byte[] Decrypt(byte[] data, byte[] engineId, int boots, int time, byte[] salt);
}

/// <summary>CBC-DES (RFC 3414 8.1.1): key = first 8 octets, IV = next 8 XOR salt (boots + counter).</summary>
public sealed class DESPrivacyProvider(OctetString phrase, IAuthenticationProvider auth)
	: CipherPrivacyProvider(phrase, auth, 16)
{
	public override byte[]? Encrypt(byte[] data, byte[] engineId, int boots, int time, out byte[] salt)
	{
		salt = [.. BigEndian(boots, 4), .. BigEndian(NextSalt(), 4)];
		return Run(data.Concat(new byte[(8 - data.Length % 8) % 8]).ToArray(), engineId, salt, true);
	}

	public override byte[] Decrypt(byte[] data, byte[] engineId, int boots, int time, byte[] salt) =>
		Run(data, engineId, salt, false);

	private byte[] Run(byte[] data, byte[] engineId, byte[] salt, bool encrypt)
	{
		var key = Key(engineId);
		using var des = DES.Create();
		des.Mode = CipherMode.CBC;
		des.Padding = PaddingMode.None;
		var iv = salt.Select((s, i) => (byte)(s ^ key[8 + i])).ToArray();
		using var t = encrypt ? des.CreateEncryptor(key.Take(8).ToArray(), iv) : des.CreateDecryptor(key.Take(8).ToArray(), iv);
		return t.TransformFinalBlock(data, 0, data.Length);
	}
}

/// <summary>CFB128-AES (RFC 3826): IV = boots + time + 64-bit salt; no padding.</summary>
public class AESPrivacyProvider : CipherPrivacyProvider
{
	public AESPrivacyProvider(OctetString phrase, IAuthenticationProvider auth) : this(phrase, auth, 16) { }
	protected AESPrivacyProvider(OctetString phrase, IAuthenticationProvider auth, int keyLength) : base(phrase, auth, keyLength) { }

	public override byte[]? Encrypt(byte[] data, byte[] engineId, int boots, int time, out byte[] salt)
	{
		salt = BigEndian(NextSalt(), 8);
		return Run(data, engineId, boots, time, salt, true);
	}

	public override byte[] Decrypt(byte[] data, byte[] engineId, int boots, int time, byte[] salt) =>
		Run(data, engineId, boots, time, salt, false);

	private byte[] Run(byte[] data, byte[] engineId, int boots, int time, byte[] salt, bool encrypt)
	{
		using var aes = Aes.Create();
		aes.Mode = CipherMode.ECB;
		aes.Padding = PaddingMode.None;
		aes.Key = Key(engineId).Take(KeyLength).ToArray();
		using var ecb = aes.CreateEncryptor();
		byte[] register = [.. BigEndian(boots, 4), .. BigEndian(time, 4), .. salt], output = new byte[data.Length];
		for (var i = 0; i < data.Length; i += 16)
		{
			var stream = ecb.TransformFinalBlock(register, 0, 16);
			var n = Math.Min(16, data.Length - i);
			for (var j = 0; j < n; j++)
				output[i + j] = (byte)(data[i + j] ^ stream[j]);
			Array.Copy(encrypt ? output : data, i, register, 0, n);
		}
		return output;
	}
}

public sealed class AES192PrivacyProvider(OctetString phrase, IAuthenticationProvider auth) : AESPrivacyProvider(phrase, auth, 24);

public sealed class AES256PrivacyProvider(OctetString phrase, IAuthenticationProvider auth) : AESPrivacyProvider(phrase, auth, 32);
