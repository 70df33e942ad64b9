/*
 * Opens a CNG algorithm provider through BCryptNative for a BCryptAlgorithmName and, when the name
 * carries a curve that differs from its base algorithm, sets "ECCCurveName" on the opened handle.
 * The wrapper converts implicitly to the native handle so it can be passed straight to other
 * BCryptNative calls, and Dispose releases that handle once.
 */
using System;
using System.Text;

namespace Rebex.Security.Cryptography.Cng {
    internal sealed class BCryptAlgorithmHandle : IDisposable {

        private readonly BCryptNative.AlgorithmHandle _algHandle;
        [SensitiveData]
        private BCryptAlgorithmName _algorithmName;
        private bool _disposed;

        public BCryptAlgorithmHandle(BCryptAlgorithmName algorithmName) : this(algorithmName, 0) {
        }

        public BCryptAlgorithmHandle(BCryptAlgorithmName algorithmName, uint flags) {
            _algorithmName = algorithmName;
            // The provider is opened with the base algorithm only; the curve is applied in the
            // next step because it targets the handle opened here.
            BCryptNative.Check(BCryptNative.BCryptOpenAlgorithmProvider(out _algHandle, algorithmName.Algorithm, null, flags));
            tryOpenSpecificAlgorithm();
            _disposed = false;
        }

        public void Dispose() {
            // The flag makes repeated Dispose calls no-ops, so the native handle is released at
            // most once.
            if (_disposed) return;
            Dispose(disposing: true);
            _disposed = true;
        }

        public static implicit operator BCryptNative.AlgorithmHandle(BCryptAlgorithmHandle algorithm) {
            return algorithm._algHandle;
        }
        private void tryOpenSpecificAlgorithm() {
            if (!_algorithmName.IsGenericAlgorithm()) return;

            // Encoding.Unicode yields UTF-16 bytes, and the name already ends in "\0", so the
            // length includes the terminator; "curve25519" gives 11 chars, 22 bytes.
            var curveNameBytes = Encoding.Unicode.GetBytes(_algorithmName.SpecificAlgorithmWin32Name);
            BCryptNative.Check(BCryptNative.BCryptSetProperty(_algHandle, "ECCCurveName", curveNameBytes, curveNameBytes.Length, 0));
        }

        private void Dispose(bool disposing) {
            if (disposing) _algHandle.Dispose();
        }
    }
}
