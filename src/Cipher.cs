/*
 * Protects TLS records in place for SSL 3.0 through TLS 1.3. Each cipher gets a buffer whose first
 * 5 bytes are the record header and whose count covers header plus fragment. It transforms the
 * bytes after the header, rewrites the length bytes at offsets 3–4 and returns the new end offset.
 * MacCipherBase supplies an 8-byte sequence counter and HMAC to the MAC-then-encrypt classes,
 * while the AEAD classes build a 12-byte nonce and 13-byte additional data per record with their
 * own counters. The counters advance per record, so records must pass in wire order, and the
 * buffer needs spare room past count.
 */
using System;
using System.Security.Cryptography;
using Rebex.Net;
#nullable enable

internal abstract class RecordCipher {
	/// <summary>
	/// Shared instance that leaves the buffer untouched and reports count as the record end.
	/// </summary>
	public static readonly RecordCipher Passthrough = new PassthroughCipher();

	public abstract int ProcessRecord(byte[] buffer, int count);
	public virtual ICryptoTransform? Cipher { get => null; }
	public virtual void Release() { }

	private class PassthroughCipher : RecordCipher {
		public override int ProcessRecord(byte[] buffer, int count) => count;
	}
}

internal abstract class MacCipherBase : RecordCipher {
	private TlsProtocolVersion _version;
	private byte[] _sequence = new byte[8];
	private IHashAlgorithm _hmac;


	public MacCipherBase(IHashAlgorithm hmac, TlsProtocolVersion version) {
		_hmac = hmac;
		_version = version;
	}

	public TlsProtocolVersion Version { get => _version; }
	public byte[] SequenceNumber { get => _sequence; }

	/// <summary>
	/// Treats the 8 bytes as a big-endian counter, so 00…00 FF becomes 00…01 00, and all FF bytes
	/// roll over to zero.
	/// </summary>
	public void IncrementSequenceNumber() {
		int i;
		for (i = 7; i >= 0; i--) {
			if (_sequence[i] < 255) {
				_sequence[i]++;
				return;
			}
			_sequence[i] = 0;
		}

		Array.Clear(_sequence, 0, 8);
	}

	/// <summary>
	/// Hashes the sequence number, then the record from header through length bytes. Below Tls10
	/// (SSL 3.0) it hashes the type byte, skips the two version bytes and hashes the length field
	/// plus fragment.
	/// </summary>
	public byte[] ComputeMac(byte[] buffer, int header, int length) {
		_hmac.Reset();
		_hmac.Process(_sequence, 0, 8);

		if (_version >= TlsProtocolVersion.Tls10) {
			_hmac.Process(buffer, header, length);
		} else {
			_hmac.Process(buffer, header, 1);
			_hmac.Process(buffer, header + 3, length - 3);
		}

		return _hmac.GetHash();
	}
	public override void Release() {
		_hmac.Dispose();
		base.Release();
	}
}

internal class MacThenEncryptor : MacCipherBase {
	private ICryptoTransform _cipher;
	private bool _encrypt;
	private int _inputBlockSize;

	public MacThenEncryptor(IHashAlgorithm hmac, ICryptoTransform cipher, bool encrypt, TlsProtocolVersion version) : base(hmac, version) {
		_cipher = cipher;
		_encrypt = encrypt;
		_inputBlockSize = _cipher.InputBlockSize;
	}
	public override ICryptoTransform? Cipher { get => _cipher; }
	public override int ProcessRecord(byte[] buffer, int count) {
		var mac = ComputeMac(buffer, 0, count);
		int length;

		if (_encrypt) {
			int padding;
			// Example with a 16-byte block, 20-byte fragment (count 25) and 20-byte MAC: base_len
			// 41 leaves 9 over a block, so padding is 7 and length becomes 53, which is 5 plus 48
			// encrypted bytes.
			int base_len = count - 5 + mac.Length + 1;
			padding = (_inputBlockSize - base_len % _inputBlockSize) % _inputBlockSize;

			// The MAC lands directly after the fragment, so the buffer must have room past count.
			Array.Copy(mac, 0, buffer, count, mac.Length);
			length = count + mac.Length + 1 + padding;

			switch (Version) {
				case TlsProtocolVersion.Ssl30:
					// SSL 3.0 padding is random, and only its final length byte is defined.
					BufferHelper.FillRandomBytes(buffer, count + mac.Length, padding);
					buffer[count + mac.Length + padding] = (byte)padding;
					break;
				case TlsProtocolVersion.Tls10:
				case TlsProtocolVersion.Tls11:
				case TlsProtocolVersion.Tls12:
					if (Version != TlsProtocolVersion.Tls10) {
						// TLS 1.1 and 1.2 insert an explicit random IV block before the fragment.
						// Padding computed above still fits because the IV is a whole block.
						Array.Copy(buffer, 5, buffer, 5 + _inputBlockSize, count + mac.Length);
						count += _inputBlockSize;
						length += _inputBlockSize;

						BufferHelper.FillRandomBytes(buffer, 5, _inputBlockSize);
					}

					// Writes padding + 1 bytes, each equal to padding, the last being the pad
					// length byte.
					for (int i = 0; i <= padding; i++) buffer[count + mac.Length + i] = (byte)padding;
					break;
			}
			_cipher.TransformBlock(buffer, 5, length - 5, buffer, 5);
		} else {
			// Without block padding, the fragment is transformed, then the MAC is transformed into
			// place after it.
			length = count + mac.Length;
			_cipher.TransformBlock(buffer, 5, count - 5, buffer, 5);
			_cipher.TransformBlock(mac, 0, mac.Length, buffer, count);
		}

		// The header now describes the protected length.
		buffer[3] = (byte)((length - 5) >> 8);
		buffer[4] = (byte)((length - 5) & 0xff);

		IncrementSequenceNumber();

		return length;
	}

	public override void Release() {
		_cipher.Dispose();
		base.Release();
	}
}
internal class MacThenDecryptor : MacCipherBase {
	private ICryptoTransform _cipher;
	private int _hashSize;
	private bool _encrypt;
	private int _inputBlockSize;

	public MacThenDecryptor(IHashAlgorithm hmac, ICryptoTransform cipher, bool encrypt, TlsProtocolVersion version) : base(hmac, version) {
		_cipher = cipher;
		_hashSize = hmac.HashSize / 8;
		_encrypt = encrypt;
		_inputBlockSize = _cipher.InputBlockSize;
	}

	public override ICryptoTransform? Cipher { get => _cipher; }
	public override int ProcessRecord(byte[] buffer, int count) {
		byte[]? hash1 = null;

		try {
			// The whole body is decrypted in place before padding is inspected, and a cipher
			// failure becomes DecryptionFailed.
			_cipher.TransformBlock(buffer, 5, count - 5, buffer, 5);
		} catch (Exception e) {
			throw new TlsException(AlertDescription3.DecryptionFailed, e);
		}

		bool error = false;
		// The record is laid out as header, [IV], fragment, MAC, padding, pad length byte, so
		// length first marks where the MAC would start if there were no padding.
		var length = count - _hashSize;
		if (_encrypt) {
			int padding;
			int minimum = Version >= TlsProtocolVersion.Tls11 ? 5 + _inputBlockSize : 5;

			/* Protect against records too short to hold a MAC and padding */
			if (length - 1 < minimum) throw new TlsException(AlertDescription3.BadRecordMac);

			/* check pad size against record length; an oversized pad is treated
			   as empty so that the MAC is still computed and checked */
			padding = buffer[count - 1];
			if (length - (padding + 1) < minimum) {
				error = true;
				padding = 0;
			}
			length -= padding + 1;

			/* TLS v1.0 and later check padding */
			if (Version >= TlsProtocolVersion.Tls10) {
				// Checks every pad byte and the length byte against padding. With count 53,
				// hashSize 20 and pad 7, length goes 33 to 25 and bytes 45–52 are checked.
				for (int i = length + _hashSize; i < count; i++) error |= padding != buffer[i];
			}

			/* Decrease by block size because of explicit IV */
			if (Version >= TlsProtocolVersion.Tls11) {
				length -= _inputBlockSize;
				if (length < 5) throw new TlsException(AlertDescription3.BadRecordMac);

				// Moves fragment and MAC left over the explicit IV.
				Array.Copy(buffer, 5 + _inputBlockSize, buffer, 5, length - 5 + _hashSize);
			}
		}

		// The header length is set to the plaintext length before the MAC, because the MAC covers
		// the header.
		buffer[3] = (byte)((length - 5) >> 8);
		buffer[4] = (byte)((length - 5) & 0xff);

		hash1 = ComputeMac(buffer, 0, length);

		var index = 0;
		// Every byte is compared and failures are ORed into error without returning early, so
		// padding and MAC failures share the single BadRecordMac throw.
		while (index < _hashSize) {
			error |= buffer[length + index] != hash1[index];
			index++;
		}

		if (error) throw new TlsException(AlertDescription3.BadRecordMac);

		// Advances only after a record passes.
		IncrementSequenceNumber();

		return length;
	}

	public override void Release() {
		_cipher.Dispose();
		base.Release();
	}
}

internal abstract class AeadCipherBase : RecordCipher {
	protected readonly byte[] nonce;              //  12 bytes
	protected readonly byte[] additionalData;     //  13 bytes
	[SensitiveData]
	protected ByteSegment<byte> nonceSegment;
	[SensitiveData]
	protected ByteSegment<byte> additionalDataSegment;

	/// <summary>
	/// The iv fills the start of the nonce, and later bytes get the per-record explicit part.
	/// </summary>
	public AeadCipherBase(byte[] iv) {
		nonce = new byte[12];
		nonceSegment = (ByteSegment<byte>)nonce;
		additionalData = new byte[13];
		additionalDataSegment = (ByteSegment<byte>)additionalData;
		iv.CopyTo(nonce, 0);
	}
}

internal class AeadEncryptor : AeadCipherBase {
	private readonly ISimpleEncryptor _cipher;
	private long _sequence = 0;

	public AeadEncryptor(ISimpleEncryptor cipher, byte[] iv) : base(iv) {
		_cipher = cipher;
	}

	public override int ProcessRecord(byte[] buffer, int count) {
		// The additional data is the 8-byte sequence then the 5-byte header, whose length is still
		// the plaintext length. The sequence bytes also become nonce bytes 4–11.
		ByteArrayHelper.WriteInt64(additionalData, 0, _sequence);
		_sequence++;

		Array.Copy(buffer, 0, additionalData, 8, 5);
		Array.Copy(additionalData, 0, nonce, 4, 8);

		ByteSegment<byte> payload = new ByteSegment<byte>(buffer, 5, count - 5);
		// Ciphertext is written 8 bytes later than the plaintext, leaving offsets 5–12 for the
		// explicit nonce, with the 16-byte tag after it. A 100-byte fragment gives a header length
		// of 124 (8 + 100 + 16).
		ByteSegment<byte> output = new ByteSegment<byte>(buffer, 13, payload.Length);
		ByteSegment<byte> tag = new ByteSegment<byte>(buffer, 13 + payload.Length, 16);

		int len = _cipher.TransformSegments(payload, output, nonceSegment, tag, additionalDataSegment);
		len += 16;
		len += 13;

		buffer[3] = (byte)((len - 5) >> 8);
		buffer[4] = (byte)((len - 5) & 0xff);

		// The nonce is copied only after encryption, since offsets 5–12 still held plaintext.
		Array.Copy(additionalData, 0, buffer, 5, 8);

		return len;
	}

	public override void Release() => _cipher.Dispose();
}

internal class AeadDecryptor : AeadCipherBase {
	private readonly ISimpleDecryptor _cipher;
	private long _sequence = 0;

	public AeadDecryptor(ISimpleDecryptor cipher, byte[] iv) : base(iv) {
		_cipher = cipher;
	}

	public override int ProcessRecord(byte[] buffer, int count) {
		// The tag is the last 16 bytes, and the explicit nonce sits at offsets 5–12.
		ByteSegment<byte> tag = new ByteSegment<byte>(buffer, count - 16, 16);

		Array.Copy(buffer, 5, nonce, 4, 8);

		// Removes 24 bytes (8 nonce plus 16 tag) and rewrites the header to the plaintext length
		// before copying it, so the additional data matches the encryptor's.
		count -= 24;

		buffer[3] = (byte)((count - 5) >> 8);
		buffer[4] = (byte)((count - 5) & 0xff);

		Array.Copy(buffer, 0, additionalData, 8, 5);
		// The counter advances even if decryption later throws.
		ByteArrayHelper.WriteInt64(additionalData, 0, _sequence);
		_sequence++;

		try {
			ByteSegment<byte> enc = new ByteSegment<byte>(buffer, 13, count - 5);
			ByteSegment<byte> dest = new ByteSegment<byte>(buffer, 5, enc.Length);
			// Plaintext is moved down to offset 5, and the returned value is its end offset.
			int len = _cipher.TransformSegmentsAlternate(enc, dest, nonceSegment, tag, additionalDataSegment) + 5;
			return len;
		} catch (Exception e) {
			throw new TlsException(AlertDescription3.DecryptionFailed, e);
		}
	}
	public override void Release() => _cipher.Dispose();
}

internal abstract class Tls13AeadCipherBase : RecordCipher {
	protected readonly byte[] key;
	protected readonly byte[] nonce;
	protected readonly byte[] additionalData;
	[SensitiveData]
	protected ByteSegment<byte> nonceSegment;
	[SensitiveData]
	protected ByteSegment<byte> additionalDataSegment;

	public Tls13AeadCipherBase(byte[] iv) {
		// Holds the iv, recopied into the nonce for every record.
		key = iv;
		nonce = new byte[12];
		nonceSegment = (ByteSegment<byte>)nonce;
		additionalData = new byte[13];
		// The sequence number fills the first 8 bytes (it feeds the nonce); the additional data
		// itself is the 5-byte record header after it.
		additionalDataSegment = new ByteSegment<byte>(additionalData, 8, 5);
	}
}

internal class Tls13AeadCipher : Tls13AeadCipherBase {
	private readonly ISimpleEncryptor _cipher;
	private long _sequence = 0;

	public Tls13AeadCipher(ISimpleEncryptor cipher, byte[] iv) : base(iv) {
		_cipher = cipher;
	}

	public override int ProcessRecord(byte[] buffer, int count) {
		ByteArrayHelper.WriteInt64(additionalData, 0, _sequence);
		_sequence++;

		// TLS 1.3 authenticates the header carrying the ciphertext length (fragment plus 16-byte
		// tag), so it is set before being copied.
		buffer[3] = (byte)((count - 5 + 16) >> 8);
		buffer[4] = (byte)((count - 5 + 16) & 0xff);
		Array.Copy(buffer, 0, additionalData, 8, 5);
		key.CopyTo(nonce, 0);
		// The nonce is the iv with the sequence XORed into bytes 4–11.
		for (int i = 0; i < 8; i++) nonce[i + 4] ^= additionalData[i];

		ByteSegment<byte> payload = new ByteSegment<byte>(buffer, 5, count - 5);

		// Encrypts in place, with the tag written directly after the fragment.
		int len = _cipher.TransformSegments(payload, payload, nonceSegment, ArrayExtensions.AsSpan<byte>(buffer, 5 + payload.Length, 16), additionalDataSegment);
		len += 16;
		len += 5;

		buffer[3] = (byte)((len - 5) >> 8);
		buffer[4] = (byte)((len - 5) & 0xff);

		return len;
	}

	public override void Release() => _cipher.Dispose();
}
#nullable restore
