/*
 * Wraps an encrypted record payload as a value type whose opaque content type and legacy record
 * version are fixed constants, so only the stored segment varies from one instance to another.
 * Equality and hashing therefore rest on EncryptedRecord alone.
 */
using System;

namespace Rebex.Net.Tls13.RecordProtocol
{
    internal struct TLSCipherText : IEquatable<TLSCipherText>
    {
        [SensitiveData]
        private ByteSegment<byte> _encryptedRecord;

        public TLSCipherText(ByteSegment<byte> encryptedRecord)
        {
            this = default(TLSCipherText);

            if (encryptedRecord == null) throw new ArgumentNullException(nameof(encryptedRecord));
            _encryptedRecord = encryptedRecord;
        }

        public ContentType OpaqueType
        {
            // Returns the same ContentType.ntu for every instance, whatever the wrapped bytes
            // hold.
            get { return ContentType.ntu; }
        }

        public ProtocolVersion3 LegacyRecordVersion
        {
            get { return ProtocolVersion3.mam; }
        }

        public ushort Length
        {
            // Narrows EncryptedRecord.ylo to ushort, so a value above 65535 does not fit in this
            // property.
            get { return (ushort)EncryptedRecord.ylo; }
        }

        public ByteSegment<byte> EncryptedRecord
        {
            get { return _encryptedRecord; }
        }

        public bool Equals(TLSCipherText other)
        {
            return EncryptedRecord.Equals(other.EncryptedRecord);
        }

        public override bool Equals(object obj)
        {
            if (obj is null)
                return false;
            return obj is TLSCipherText && Equals((TLSCipherText)obj);
        }

        public override int GetHashCode()
        {
            return EncryptedRecord.GetHashCode();
        }
    }
}
