namespace Rebex.Net.Tls13.CryptoServices {

    /// <summary>
    /// Represents a pair of message signature and the signature algorithm in the scope of transcript hash.
    /// </summary>
    internal class TranscriptHashSignatureAlgorithmPair {

        [SensitiveData]
        private ByteSegment<byte> _signature;

        /// <summary>
        /// Initializes a new instance of the <see cref="TranscriptHashSignatureAlgorithmPair"/> class.
        /// </summary>
        /// <param name="signature">
        /// Signature of the preceding messages using the transcript hash.
        /// </param>
        /// <param name="signatureAlgorithm">
        /// Signature algorithm used for signing the data.
        /// </param>
        /// <exception cref="System.ArgumentException">
        /// signatureAlgorithm
        /// </exception>
        public TranscriptHashSignatureAlgorithmPair(ByteSegment<byte> signature, SignatureScheme3 signatureAlgorithm) {
            // The default enum value counts as "no algorithm" and is rejected; the signature
            // itself is stored without any check.
            if (signatureAlgorithm == default(SignatureScheme3)) {
                throw new System.ArgumentException(nameof(signatureAlgorithm));
            }

            SignatureAlgorithm = signatureAlgorithm;
            _signature = signature;
        }

        /// <summary>
        /// Gets the signatureof the content.
        /// </summary>
        /// <value>
        /// The signature of data.
        /// </value>
        public ByteSegment<byte> Signature => _signature;

        /// <summary>
        /// Gets the signature algorithm.
        /// </summary>
        /// <value>
        /// The signature algorithm.
        /// </value>
        public SignatureScheme3 SignatureAlgorithm { get; private set; }
    }
}
