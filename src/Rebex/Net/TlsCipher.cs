/*
 * Holds the parameters a TLS connection negotiated as read-only values: properties have private
 * setters and are set only by the internal constructor. The shared None instance stands for a
 * connection that has not negotiated yet. ToString turns the protocol version into a display name
 * and adds the key exchange, the bulk cipher and the key size in bits.
 */
using System;
using Rebex.Security.Certificates;

namespace Rebex.Net
{
	/// <summary>
	/// Describes the cipher a TLS connection negotiated: protocol version, key exchange, bulk
	/// cipher, MAC and the hash of the handshake signature.
	/// </summary>
	public class TlsCipher
	{
		/// <summary>
		/// The cipher of a connection that has not negotiated yet: no algorithms and no version.
		/// </summary>
		public static readonly TlsCipher None = new TlsCipher(TlsBulkCipherAlgorithm.None, TlsMacAlgorithm.None, TlsBulkCipherMode.None, 0,
			0, 0, 0, 0, 0, 0, TlsProtocolVersion.None, TlsKeyExchangeAlgorithm.None, TlsCipherSuiteId.NULL, SignatureHashAlgorithm.MD5, false);

		/// <summary>
		/// Every argument is stored as given, with no range checks, so each caller must pass
		/// lengths that match the suite it describes.
		/// </summary>
		internal TlsCipher(
			TlsBulkCipherAlgorithm cipherAlgorithm,
			TlsMacAlgorithm macAlgorithm,
			TlsBulkCipherMode cipherMode,
			int blockSize,
			int keySize,
			int keyMaterialLength,
			int ivLength,
			int macLength,
			int macKeyLength,
			int exchangeKeySize,
			TlsProtocolVersion protocol,
			TlsKeyExchangeAlgorithm keyExchangeAlgorithm,
			TlsCipherSuiteId suiteId,
			SignatureHashAlgorithm signatureHash,
			bool exportable)
		{
			CipherAlgorithm = cipherAlgorithm;
			MacAlgorithm = macAlgorithm;
			CipherMode = cipherMode;
			BlockSize = blockSize;
			// KeySize is in bytes; ToString multiplies it by 8 to show bits.
			KeySize = keySize;
			KeyMaterialLength = keyMaterialLength;
			IVLength = ivLength;
			MacLength = macLength;
			MacKeyLength = macKeyLength;
			ExchangeKeySize = exchangeKeySize;
			Protocol = protocol;
			KeyExchangeAlgorithm = keyExchangeAlgorithm;
			CipherSuiteId = suiteId;
			SignatureHash = signatureHash;
			IsExportable = exportable;
		}

		public TlsBulkCipherAlgorithm CipherAlgorithm { get; private set; }

		public TlsMacAlgorithm MacAlgorithm { get; private set; }

		public TlsBulkCipherMode CipherMode { get; private set; }

		public int BlockSize { get; private set; }

		/// <summary>Key size of the bulk cipher, in bytes.</summary>
		public int KeySize { get; private set; }

		internal int KeyMaterialLength { get; private set; }

		internal int IVLength { get; private set; }

		internal int MacLength { get; private set; }

		internal int MacKeyLength { get; private set; }

		public int ExchangeKeySize { get; private set; }

		internal TlsProtocolVersion Protocol { get; private set; }

		public TlsKeyExchangeAlgorithm KeyExchangeAlgorithm { get; private set; }

		public TlsCipherSuiteId CipherSuiteId { get; private set; }

		internal SignatureHashAlgorithm SignatureHash { get; private set; }

		public bool IsExportable { get; private set; }

		/// <summary>
		/// Gives the display name of a protocol version, such as "TLS 1.2".
		/// </summary>
		internal static string ToString(TlsProtocolVersion protocol)
		{
			// The instance ToString depends on this mapping, so a new protocol version needs its
			// own case here.
			switch (protocol)
			{
				case TlsProtocolVersion.None:
					return "None";
				case TlsProtocolVersion.Ssl30:
					return "SSL 3.0";
				case TlsProtocolVersion.Tls10:
					return "TLS 1.0";
				case TlsProtocolVersion.Tls11:
					return "TLS 1.1";
				case TlsProtocolVersion.Tls12:
					return "TLS 1.2";
				case TlsProtocolVersion.Tls13:
					return "TLS 1.3";
				default:
					// A version without a case is shown as its numeric value in four uppercase hex
					// digits, formatted with the invariant culture.
					return FormattableString.Invariant($"0x{(int)protocol:X4}");
			}
		}

		public override string ToString()
		{
			// Any cipher whose Protocol is None, not only the shared None instance, prints as just
			// "None".
			if (Protocol == TlsProtocolVersion.None)
				return "None";

			// With KeySize 16 the text ends in "(128 bit key)"; the two enum values are printed by
			// their names.
			return FormattableString.Invariant($"{ToString(Protocol)}, {KeyExchangeAlgorithm}, {CipherAlgorithm} ({KeySize * 8} bit key)");
		}
	}
}
