/// <summary>
/// Base for handshake messages. It holds the message type, writes the 4-byte header and picks the
/// subclass that parses a raw message by its first byte. Its static helpers convert between the
/// two-byte signature algorithm codes on the wire and the library's hash and key algorithm enums.
/// They also test a list of those codes against a key and hash. The list is laid out as
/// GetSignatureAlgorithmsExtension returns it: a 2-byte length, then 2-byte entries, which is why
/// the loops start at index 2.
/// </summary>
internal abstract class HandshakeMessage2 : HandshakeContext {
	private Rebex.Net.HandshakeType messageType;

	/// <summary>
	/// Writes only the 4-byte header: the type byte, then the body length as a 24-bit big-endian
	/// number, where the body length is Length minus the 4 header bytes. For example, Length 260
	/// gives body length 256 and the bytes type, 0x00, 0x01, 0x00.
	/// </summary>
	public override void CopyTo(byte[] array, int index) {
		int length = Length - 4;
		array[index] = (byte)MessageType;
		array[index + 1] = (byte)((length >> 16) & 0xff);
		array[index + 2] = (byte)((length >> 8) & 0xff);
		array[index + 3] = (byte)(length & 0xff);
	}

	public Rebex.Net.HandshakeType MessageType {
		get { return messageType; }
	}

	public HandshakeMessage2(Rebex.Net.HandshakeType type)
		: base(ContextKind.Handshake) {
		messageType = (type);
	}

	/// <summary>
	/// Chooses the concrete message from the type byte at offset and passes the whole buffer range
	/// to its constructor. Protocol and cipher go only to the types whose parsing takes them. An
	/// unrecognised type byte returns null rather than throwing, so the caller has to handle null.
	/// </summary>
	public static HandshakeMessage2 Parse(byte[] buffer, int offset, int length, TlsProtocolVersion protocol, Rebex.Net.TlsCipher cipher) {
		switch (buffer[offset]) {
			case (int)Rebex.Net.HandshakeType.HelloRequest:
				return new HelloRequestMessage(buffer, offset, length);
			case (int)Rebex.Net.HandshakeType.ClientHello:
				return new ClientHello2(buffer, offset, length);
			case (int)Rebex.Net.HandshakeType.ServerHello:
				return new ServerHelloMessage(buffer, offset, length);
			case (int)Rebex.Net.HandshakeType.Certificate:
				return new CertificateMessage(buffer, offset, length);
			case (int)Rebex.Net.HandshakeType.ServerKeyExchange:
				return new ServerKeyExchangeMessage(buffer, offset, length, protocol, cipher);
			case (int)Rebex.Net.HandshakeType.CertificateRequest:
				return new CertificateRequestMessage(buffer, offset, length, protocol);
			case (int)Rebex.Net.HandshakeType.ServerHelloDone:
				return new ServerHelloDoneMessage(buffer, offset, length);
			case (int)Rebex.Net.HandshakeType.CertificateVerify:
				return new CertificateVerifyMessage(buffer, offset, length, protocol);
			case (int)Rebex.Net.HandshakeType.ClientKeyExchange:
				return new ClientKeyExchangeMessage(buffer, offset, length);
			case (int)Rebex.Net.HandshakeType.Finished:
				return new FinishedMessage(buffer, offset, length);
			// The raw value 22 is dispatched to EcPublicKeyInfo.
			case 22:
				return new EcPublicKeyInfo(buffer, offset, length);
		}
		return null;
	}

	/// <summary>
	/// Decodes one two-byte signature algorithm entry at ofs and advances ofs by 2 on success. Any
	/// unknown or refused code throws a TlsException with InternalError before ofs moves. A first
	/// byte of 8 is read as a 16-bit scheme code; any other first byte is a hash id followed by a
	/// signature id byte.
	/// </summary>
	protected static void ReadAlgorithms(byte[] buffer, ref int ofs,
			out System.Nullable<Rebex.Security.Certificates.SignatureHashAlgorithm> hashAlgorithm,
			out System.Nullable<Rebex.Security.Certificates.KeyAlgorithm> signatureAlgorithm,
			out SignatureOptions signatureParameters) {
		signatureParameters = null;

		byte algorithm = buffer[ofs];
		byte algorithm2 = algorithm;
		// For the RSA-PSS schemes the hash is carried in signatureParameters with PSS padding, and
		// hashAlgorithm is set to Unsupported. Callers therefore have to read the options, not
		// hashAlgorithm, to learn the hash.
		if (algorithm2 == (byte)8) {
			Rebex.Security.Cryptography.HashingAlgorithmId hashingAlgorithm;
			switch ((SignatureScheme3)((ushort)((algorithm << 8) | buffer[ofs + 1]))) {
				case SignatureScheme3.RsaPssRsaeSha256:
					hashingAlgorithm = Rebex.Security.Cryptography.HashingAlgorithmId.SHA256;
					break;
				case SignatureScheme3.RsaPssRsaeSha384:
					hashingAlgorithm = Rebex.Security.Cryptography.HashingAlgorithmId.SHA384;
					break;
				case SignatureScheme3.RsaPssRsaeSha512:
					hashingAlgorithm = Rebex.Security.Cryptography.HashingAlgorithmId.SHA512;
					break;
				// Ed25519 has its hash fixed to SHA512 and needs no options, so it returns with
				// signatureParameters still null.
				case SignatureScheme3.Ed25519:
					hashAlgorithm = Rebex.Security.Certificates.SignatureHashAlgorithm.SHA512;
					signatureAlgorithm = Rebex.Security.Certificates.KeyAlgorithm.ED25519;
					ofs = ofs + 2;
					return;
				default:
					throw new Rebex.Net.TlsException(AlertDescription3.InternalError, "Unsupported algorithm.");
			}
			signatureParameters = new SignatureOptions {
				HashAlgorithm = hashingAlgorithm,
				PaddingScheme = Rebex.Security.Cryptography.SignaturePaddingScheme.Pss
			};
			hashAlgorithm = Rebex.Security.Certificates.SignatureHashAlgorithm.Unsupported;
			signatureAlgorithm = Rebex.Security.Certificates.KeyAlgorithm.RSA;
			ofs = ofs + 2;
			return;
		} else {
			switch ((Rebex.Net.TlsHashAlgorithm)algorithm) {
				case Rebex.Net.TlsHashAlgorithm.MD5:
					// MD5 is a recognised hash id, but it is refused.
					throw new Rebex.Net.TlsException(AlertDescription3.InternalError, "Unexpected algorithm.");
				case Rebex.Net.TlsHashAlgorithm.SHA1:
					hashAlgorithm = Rebex.Security.Certificates.SignatureHashAlgorithm.SHA1;
					break;
				case Rebex.Net.TlsHashAlgorithm.SHA256:
					hashAlgorithm = Rebex.Security.Certificates.SignatureHashAlgorithm.SHA256;
					break;
				case Rebex.Net.TlsHashAlgorithm.SHA384:
					hashAlgorithm = Rebex.Security.Certificates.SignatureHashAlgorithm.SHA384;
					break;
				case Rebex.Net.TlsHashAlgorithm.SHA512:
					hashAlgorithm = Rebex.Security.Certificates.SignatureHashAlgorithm.SHA512;
					break;
				default:
					throw new Rebex.Net.TlsException(AlertDescription3.InternalError, "Unsupported algorithm.");
			}
		}

		// This is reached only for the hash-then-signature form; the second byte selects RSA, DSA
		// or ECDsa.
		switch ((Rebex.Net.TlsSignatureAlgorithm)(buffer[ofs + 1])) {
			case Rebex.Net.TlsSignatureAlgorithm.RSA:
				signatureAlgorithm = Rebex.Security.Certificates.KeyAlgorithm.RSA;
				break;
			case Rebex.Net.TlsSignatureAlgorithm.DSA:
				signatureAlgorithm = Rebex.Security.Certificates.KeyAlgorithm.DSA;
				break;
			case Rebex.Net.TlsSignatureAlgorithm.ECDSA:
				signatureAlgorithm = Rebex.Security.Certificates.KeyAlgorithm.ECDsa;
				break;
			default:
				throw new Rebex.Net.TlsException(AlertDescription3.InternalError, "Unsupported algorithm.");
		}
		ofs = ofs + 2;
	}

	/// <summary>
	/// Encodes a hash and key algorithm as two bytes at index and advances index by 2, mirroring
	/// the non-PSS forms that ReadAlgorithms reads. MD5, MD4 and any other unmapped value throw.
	/// </summary>
	protected static void WriteAlgorithm(Rebex.Security.Certificates.SignatureHashAlgorithm hashAlgorithm, Rebex.Security.Certificates.KeyAlgorithm signatureAlgorithm, byte[] array, ref int index) {
		Rebex.Net.TlsHashAlgorithm hash;
		Rebex.Net.TlsSignatureAlgorithm sig;

		// ED25519 ignores hashAlgorithm and writes the scheme 2055 as (2055 >> 8) = 0x08 followed
		// by (2055 & 0xff) = 0x07.
		if (signatureAlgorithm == Rebex.Security.Certificates.KeyAlgorithm.ED25519) {
			int scheme = 2055;
			array[index] = (byte)((scheme >> 8) & 0xff);
			index = index + 1;
			array[index] = (byte)(scheme & 0xff);
			index = index + 1;
			return;
		}

		switch (hashAlgorithm) {
			case Rebex.Security.Certificates.SignatureHashAlgorithm.MD5:
			case Rebex.Security.Certificates.SignatureHashAlgorithm.MD4:
				throw new Rebex.Net.TlsException(AlertDescription3.InternalError, "Unexpected algorithm.");
			case Rebex.Security.Certificates.SignatureHashAlgorithm.SHA1:
				hash = Rebex.Net.TlsHashAlgorithm.SHA1;
				break;
			case Rebex.Security.Certificates.SignatureHashAlgorithm.SHA256:
				hash = Rebex.Net.TlsHashAlgorithm.SHA256;
				break;
			case Rebex.Security.Certificates.SignatureHashAlgorithm.SHA384:
				hash = Rebex.Net.TlsHashAlgorithm.SHA384;
				break;
			case Rebex.Security.Certificates.SignatureHashAlgorithm.SHA512:
				hash = Rebex.Net.TlsHashAlgorithm.SHA512;
				break;
			default:
				throw new Rebex.Net.TlsException(AlertDescription3.InternalError, "Unexpected algorithm.");
		}

		array[index] = (byte)hash;
		index = index + 1;

		switch (signatureAlgorithm) {
			case Rebex.Security.Certificates.KeyAlgorithm.RSA:
				sig = Rebex.Net.TlsSignatureAlgorithm.RSA;
				break;
			case Rebex.Security.Certificates.KeyAlgorithm.DSA:
				sig = Rebex.Net.TlsSignatureAlgorithm.DSA;
				break;
			case Rebex.Security.Certificates.KeyAlgorithm.ECDsa:
				sig = Rebex.Net.TlsSignatureAlgorithm.ECDSA;
				break;
			default:
				throw new Rebex.Net.TlsException(AlertDescription3.InternalError, "Unexpected algorithm.");
		}

		array[index] = (byte)sig;
		index = index + 1;
	}

	/// <summary>
	/// Returns the preferred hash if it is set (not -1) and allowed for keyAlg. Otherwise it
	/// returns the first allowed of SHA256, SHA384, SHA512 and SHA1, or Unsupported if none is
	/// allowed. Because IsSupported accepts anything for an empty list, an empty list yields the
	/// preferred hash, or SHA256 when the preferred value is -1.
	/// </summary>
	internal static Rebex.Security.Certificates.SignatureHashAlgorithm GetSuitableHashAlgorithm(ByteSegment<byte> signatureAlgorithms, Rebex.Security.Certificates.KeyAlgorithm keyAlg, Rebex.Security.Certificates.SignatureHashAlgorithm preferredHashAlg) {
		if ((int)preferredHashAlg != -1 && IsSupported(signatureAlgorithms, keyAlg, preferredHashAlg))
			return preferredHashAlg;

		if (IsSupported(signatureAlgorithms, keyAlg, Rebex.Security.Certificates.SignatureHashAlgorithm.SHA256))
			return Rebex.Security.Certificates.SignatureHashAlgorithm.SHA256;

		if (IsSupported(signatureAlgorithms, keyAlg, Rebex.Security.Certificates.SignatureHashAlgorithm.SHA384))
			return Rebex.Security.Certificates.SignatureHashAlgorithm.SHA384;

		if (IsSupported(signatureAlgorithms, keyAlg, Rebex.Security.Certificates.SignatureHashAlgorithm.SHA512))
			return Rebex.Security.Certificates.SignatureHashAlgorithm.SHA512;

		if (IsSupported(signatureAlgorithms, keyAlg, Rebex.Security.Certificates.SignatureHashAlgorithm.SHA1))
			return Rebex.Security.Certificates.SignatureHashAlgorithm.SHA1;

		return Rebex.Security.Certificates.SignatureHashAlgorithm.Unsupported;
	}

	/// <summary>
	/// Non-PSS check; delegates with the Default padding scheme.
	/// </summary>
	internal static bool IsSupported(ByteSegment<byte> signatureAlgorithms, Rebex.Security.Certificates.KeyAlgorithm keyAlg, Rebex.Security.Certificates.SignatureHashAlgorithm? hashAlg) {
		return IsSupported(signatureAlgorithms, keyAlg, hashAlg, Rebex.Security.Cryptography.SignaturePaddingScheme.Default);
	}

	/// <summary>
	/// Reports whether the list allows signing with keyAlg, hashAlg and the padding scheme; an
	/// empty list allows everything. Bytes 0 and 1 hold the list length, so the scan starts at 2
	/// and steps by 2. Reading i + 1 relies on the even length that GetSignatureAlgorithmsExtension
	/// enforces.
	/// </summary>
	internal static bool IsSupported(ByteSegment<byte> signatureAlgorithms, Rebex.Security.Certificates.KeyAlgorithm keyAlg, Rebex.Security.Certificates.SignatureHashAlgorithm? hashAlg, Rebex.Security.Cryptography.SignaturePaddingScheme paddingScheme) {
		if (signatureAlgorithms.IsEmpty)
			return true;

		// PSS is matched only against the 16-bit RSA-PSS scheme codes, and only for RSA keys with
		// SHA256, SHA384 or SHA512; any other hash or key returns false.
		if (paddingScheme == Rebex.Security.Cryptography.SignaturePaddingScheme.Pss) {
			if (keyAlg != Rebex.Security.Certificates.KeyAlgorithm.RSA)
				return false;

			if (!hashAlg.HasValue)
				return false;

			SignatureScheme3 tls13Algorithm;
			switch (hashAlg.Value) {
				case Rebex.Security.Certificates.SignatureHashAlgorithm.SHA256:
					tls13Algorithm = SignatureScheme3.RsaPssRsaeSha256;
					break;
				case Rebex.Security.Certificates.SignatureHashAlgorithm.SHA512:
					tls13Algorithm = SignatureScheme3.RsaPssRsaeSha512;
					break;
				case Rebex.Security.Certificates.SignatureHashAlgorithm.SHA384:
					tls13Algorithm = SignatureScheme3.RsaPssRsaeSha384;
					break;
				default:
					return false;
			}

			for (int i = 2; i < signatureAlgorithms.Length; i += 2) {
				ushort algorithm = (ushort)((signatureAlgorithms[i] << 8) | signatureAlgorithms[i + 1]);
				if (algorithm == (ushort)tls13Algorithm)
					return true;
			}
			return false;
		}

		// Each entry must match on both bytes: the first against hashAlg, the second against
		// keyAlg. A continue inside either switch skips to the next entry, not just out of the
		// switch.
		for (int i = 2; i < signatureAlgorithms.Length; i += 2) {
			switch ((Rebex.Net.TlsHashAlgorithm)signatureAlgorithms[i]) {
				case Rebex.Net.TlsHashAlgorithm.SHA1:
					if (hashAlg != Rebex.Security.Certificates.SignatureHashAlgorithm.SHA1)
						continue;
					break;
				case Rebex.Net.TlsHashAlgorithm.SHA256:
					if (hashAlg != Rebex.Security.Certificates.SignatureHashAlgorithm.SHA256)
						continue;
					break;
				case Rebex.Net.TlsHashAlgorithm.SHA384:
					if (hashAlg != Rebex.Security.Certificates.SignatureHashAlgorithm.SHA384)
						continue;
					break;
				case Rebex.Net.TlsHashAlgorithm.SHA512:
					if (hashAlg != Rebex.Security.Certificates.SignatureHashAlgorithm.SHA512)
						continue;
					break;
				// When the first byte is 8, only the exact code 2055, that is (8 << 8) | 7,
				// matches, and only with Default padding, an ED25519 key and SHA512. It returns at
				// once without the signature byte check. Other codes that start with 8, such as
				// the PSS ones, never match on this path.
				case (Rebex.Net.TlsHashAlgorithm)8:
					if ((ushort)((signatureAlgorithms[i] << 8) | signatureAlgorithms[i + 1]) != 2055
							|| paddingScheme != Rebex.Security.Cryptography.SignaturePaddingScheme.Default
							|| keyAlg != Rebex.Security.Certificates.KeyAlgorithm.ED25519)
						continue;
					if (hashAlg != Rebex.Security.Certificates.SignatureHashAlgorithm.SHA512)
						continue;
					return true;
				default:
					continue;
			}

			// The hash byte has matched; the second byte must now name the same key family as
			// keyAlg.
			switch ((Rebex.Net.TlsSignatureAlgorithm)signatureAlgorithms[i + 1]) {
				case Rebex.Net.TlsSignatureAlgorithm.RSA:
					if (keyAlg != Rebex.Security.Certificates.KeyAlgorithm.RSA)
						continue;
					break;
				case Rebex.Net.TlsSignatureAlgorithm.DSA:
					if (keyAlg != Rebex.Security.Certificates.KeyAlgorithm.DSA)
						continue;
					break;
				case Rebex.Net.TlsSignatureAlgorithm.ECDSA:
					if (keyAlg != Rebex.Security.Certificates.KeyAlgorithm.ECDsa)
						continue;
					break;
				default:
					continue;
			}
			return true;
		}
		// No entry matched on both bytes.
		return false;
	}
}
