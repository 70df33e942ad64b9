/*
 * Declares P/Invoke bindings for Windows CNG (ncrypt.dll), CryptoAPI (advapi32.dll) and
 * certificate functions (crypt32.dll), the sequential structs those calls marshal, and string
 * names for CNG providers, properties and blob formats. IsCngAvailable decides once per process
 * whether native crypto can be used and caches the answer under SyncRoot. The two error helpers
 * follow two return conventions. CryptoAPI and crypt32 calls return nonzero on success and leave
 * the detail in the last Win32 error. ncrypt calls return a status that is zero on success.
 * MapKeyFlags moves three flag bits to other positions and leaves the rest as they are.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

sealed class NCryptNative
{
   /// <summary>
   /// Lock object for the one-time computation in IsCngAvailable, so that concurrent first readers
   /// do not both run the probe.
   /// </summary>
   static readonly object SyncRoot = new object();
   /// <summary>
   /// Null until IsCngAvailable is first read, then holds the cached result for the rest of the
   /// process.
   /// </summary>
   static bool? cngAvailable;
   public static int InitState = 0;
   public static uint Sequence = 0;

   public const string TransportName = "OpaqueTransport";
   /// <summary>
   /// These strings are passed as provider, property or blob-type names to the NCrypt calls below,
   /// which take them as UTF-16 strings, so they must match the native names exactly.
   /// </summary>
   public const string KeyStorageProviderName = "Microsoft Software Key Storage Provider";
   public const string AlgorithmGroupProperty = "Algorithm Group";
   public const string RsaAlgorithm = "RSA";
   public const string DhAlgorithm = "DH";
   public const string DsaAlgorithm = "DSA";
   public const string EcdsaAlgorithm = "ECDSA";
   public const string EcdhAlgorithm = "ECDH";
   public const string Pkcs8PrivateKeyFormat = "PKCS8_PRIVATEKEY";
   public const string ExportPolicyProperty = "Export Policy";
   public const string LengthProperty = "Length";

   /// <summary>
   /// On a zero status the provider handle is valid and is later released with NCryptFreeObject;
   /// pass the status to ThrowCngError.
   /// </summary>
   [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
   public static extern int
   NCryptOpenStorageProvider(out nint provider, string providerName, int flags);

   /// <summary>
   /// hash is an already computed digest. A null signature buffer is the usual way to learn the
   /// needed size from resultSize before allocating and calling again.
   /// </summary>
   [DllImport("ncrypt.dll")]
   public static extern int
   NCryptSignHash(nint key, nint paddingInfo, byte[] hash, int hashSize, byte[] signature, int signatureSize, out int resultSize, int flags);

   [DllImport("ncrypt.dll")]
   public static extern int
   NCryptDecrypt(nint key, byte[] input, int inputSize, nint paddingInfo, byte[] output, int outputSize, out int resultSize, int flags);

   [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
   public static extern int
   NCryptOpenKey(nint provider, out nint key, string keyName, int legacyKeySpec, int flags);

   /// <summary>
   /// The Out attribute makes the marshaller copy what the native code wrote back into output. The
   /// same two-call pattern applies: learn the size from resultSize, then allocate and repeat the
   /// call.
   /// </summary>
   [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
   public static extern int
   NCryptExportKey(nint key, nint exportKey,
       [MarshalAs(UnmanagedType.LPWStr)]
       string blobType, nint parameterList, [MarshalAs(UnmanagedType.LPArray), Out]
       byte[] output, int outputSize, out int resultSize, int flags);

   [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
   public static extern int
   NCryptGetProperty(nint obj,
       [MarshalAs(UnmanagedType.LPWStr)]
       string property, [MarshalAs(UnmanagedType.LPArray), Out]
       byte[] output, int outputSize, out int resultSize, int flags);

   /// <summary>
   /// These return a CNG status like the other ncrypt calls, so their result is checked with
   /// ThrowCngError rather than the last Win32 error.
   /// </summary>
   [DllImport("ncrypt.dll", CharSet = CharSet.Unicode, SetLastError = true)]
   public static extern int
   NCryptSetProperty(nint obj, string property, byte[] input, int inputSize, uint flags);

   [DllImport("ncrypt.dll", CharSet = CharSet.Unicode, SetLastError = true)]
   public static extern int
   NCryptFinalizeKey(nint key, uint flags);

   [DllImport("ncrypt.dll")]
   public static extern int
   NCryptFreeObject(nint obj);

   [DllImport("ncrypt.dll")]
   public static extern int
   NCryptDeleteKey(nint key, int flags);

   /// <summary>
   /// parameterList is passed by reference as input only, so the native side reads the managed
   /// struct but changes to it are not copied back.
   /// </summary>
   [DllImport("ncrypt.dll", CharSet = CharSet.Unicode, SetLastError = true)]
   public static extern int
   NCryptImportKey(nint provider, nint importKey, string blobType, [In] ref BCryptNative.BCryptBufferSet parameterList, out nint key, byte[] data, int dataSize, uint flags);

   /// <summary>
   /// Returns IntPtr.Zero on failure; a non-zero store handle must be closed with CertCloseStore.
   /// </summary>
   [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
   public static extern IntPtr
   CertOpenStore(IntPtr storeProvider, int encodingType, IntPtr cryptProvider, int flags, string parameter);

   [DllImport("crypt32.dll", SetLastError = true)]
   public static extern int
   CertCloseStore(IntPtr store, int flags);

   [DllImport("crypt32.dll", SetLastError = true)]
   public static extern int
   CertAddCertificateContextToStore(IntPtr store, IntPtr certContext, int addDisposition, IntPtr storeContext);

   [DllImport("crypt32.dll", SetLastError = true)]
   public static extern int
   CertDeleteCertificateFromStore(IntPtr certContext);

   /// <summary>
   /// Start with IntPtr.Zero and then pass the previous result; zero means the end. The call frees
   /// the context passed in, so a context to be kept must first be copied with
   /// CertDuplicateCertificateContext.
   /// </summary>
   [DllImport("crypt32.dll", SetLastError = true)]
   public static extern IntPtr
   CertEnumCertificatesInStore(IntPtr store, IntPtr previousContext);

   /// <summary>
   /// A nonzero callerFreeKey means the caller owns keyHandle and must release it.
   /// </summary>
   [DllImport("crypt32.dll", SetLastError = true)]
   public static extern int
   CryptAcquireCertificatePrivateKey(IntPtr certContext, uint flags, IntPtr parameters, out IntPtr keyHandle, out int keySpec, out int callerFreeKey);

   [DllImport("crypt32.dll", SetLastError = true)]
   public static extern int
   CryptFindCertificateKeyProvInfo(IntPtr certContext, uint flags, IntPtr reserved);

   [DllImport("crypt32.dll", SetLastError = true)]
   public static extern int
   CertFreeCertificateContext(IntPtr certContext);

   [DllImport("crypt32.dll", SetLastError = true)]
   public static extern IntPtr
   CertDuplicateCertificateContext(IntPtr certContext);

   [DllImport("crypt32.dll", SetLastError = true)]
   public static extern int
   CertGetCertificateContextProperty(IntPtr certContext, int propertyId, IntPtr data, out int dataSize);

   [DllImport("crypt32.dll", SetLastError = true)]
   public static extern IntPtr
   CertFindCertificateInStore(IntPtr store, int encodingType, int findFlags, int findType, IntPtr findParameter, IntPtr previousContext);

   [DllImport("crypt32.dll", SetLastError = true)]
   public static extern IntPtr
   CertCreateCertificateContext(int encodingType, byte[] encoded, int encodedSize);

   /// <summary>
   /// A chain context returned here is released with CertFreeCertificateChain.
   /// </summary>
   [DllImport("crypt32.dll", SetLastError = true)]
   public static extern int
   CertGetCertificateChain(IntPtr chainEngine, IntPtr certContext, IntPtr time, IntPtr additionalStore, ref CertChainPara chainPara, uint flags, IntPtr reserved, out IntPtr chainContext);

   [DllImport("crypt32.dll", SetLastError = true)]
   public static extern void
   CertFreeCertificateChain(IntPtr chainContext);

   [DllImport("crypt32.dll", SetLastError = true)]
   public static extern int
   CertGetIntendedKeyUsage(int encodingType, IntPtr certInfo, out int usage, int usageSize);

   [DllImport("crypt32.dll", SetLastError = true)]
   public static extern int
   CertGetEnhancedKeyUsage(IntPtr certContext, uint flags, IntPtr usage, ref int usageSize);

   [DllImport("crypt32.dll", SetLastError = true)]
   public static extern int
   CertSetCertificateContextProperty(IntPtr certContext, int propertyId, int flags, ref CryptKeyProvInfo data);

   [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
   public static extern IntPtr
   PFXImportCertStore(IntPtr pfx, string password, uint flags);

   [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
   public static extern int
   PFXExportCertStoreEx(IntPtr store, IntPtr pfx, string password, IntPtr reserved, uint flags);

   [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
   public static extern int
   PFXVerifyPassword(IntPtr pfx, string password, int flags);

   [DllImport("crypt32.dll", SetLastError = true)]
   public static extern int
   PFXIsPFXBlob(IntPtr pfx);

   /// <summary>
   /// dataSize is in and out: the buffer capacity on entry and the bytes written, or needed, on
   /// return.
   /// </summary>
   [DllImport("advapi32.dll", SetLastError = true)]
   public static extern int
   CryptGetProvParam(nint provider, int parameter, byte[] data, ref int dataSize, int flags);

   [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
   public static extern int
   CryptAcquireContextW(out nint provider, string container, string providerName, int providerType, uint flags);

   [DllImport("advapi32.dll", SetLastError = true)]
   public static extern int
   CryptReleaseContext(nint provider, int flags);

   [DllImport("advapi32.dll", SetLastError = true)]
   public static extern int
   CryptGetUserKey(nint provider, uint keySpec, out nint key);

   [DllImport("advapi32.dll", SetLastError = true)]
   public static extern int
   CryptDestroyKey(nint key);

   [DllImport("advapi32.dll", SetLastError = true)]
   public static extern int
   CryptCreateHash(nint provider, int algorithm, nint key, int flags, out nint hash);

   [DllImport("advapi32.dll", SetLastError = true)]
   public static extern int
   CryptDestroyHash(nint hash);

   [DllImport("advapi32.dll", SetLastError = true)]
   public static extern int
   CryptHashData(nint hash, byte[] data, int dataSize, int flags);

   [DllImport("advapi32.dll", SetLastError = true)]
   public static extern int
   CryptSetHashParam(nint hash, int parameter, byte[] data, int flags);

   [DllImport("advapi32.dll", SetLastError = true)]
   public static extern int
   CryptGetHashParam(nint hash, int parameter, byte[] data, ref int dataSize, int flags);

   [DllImport("advapi32.dll", SetLastError = true)]
   public static extern int
   CryptSignHash(nint hash, int keySpec, nint description, int flags, byte[] signature, ref int signatureSize);

   [DllImport("advapi32.dll", SetLastError = true)]
   public static extern int
   CryptVerifySignature(nint hash, byte[] signature, int signatureSize, nint publicKey, nint description, int flags);

   [DllImport("advapi32.dll", SetLastError = true)]
   public static extern int
   CryptGenKey(nint provider, int algorithm, uint flags,
       out nint key);

   /// <summary>
   /// Two overloads: this one marshals a managed array, and the next takes an unmanaged pointer
   /// that the caller allocates and keeps alive.
   /// </summary>
   [DllImport("advapi32.dll", SetLastError = true)]
   public static extern int
   CryptDecrypt(nint key, nint hash, int final, int flags, byte[] data, ref int dataSize);

   [DllImport("advapi32.dll", SetLastError = true)]
   public static extern int
   CryptDecrypt(nint key, nint hash, int final, int flags, nint data, ref int dataSize);

   /// <summary>
   /// dataSize is the plaintext length on entry and the ciphertext length on return, while
   /// bufferSize is the capacity of data, which must be large enough for any padding.
   /// </summary>
   [DllImport("advapi32.dll", SetLastError = true)]
   public static extern int
   CryptEncrypt(nint key, nint hash, int final, int flags, nint data, ref int dataSize, int bufferSize);

   [DllImport("advapi32.dll", SetLastError = true)]
   public static extern int
   CryptImportKey(nint provider, nint data, int dataSize,
       nint publicKey, int flags,
       out nint key);

   /// <summary>
   /// Calling with a zero data pointer reports the required size in dataSize, so the caller can
   /// allocate and call again.
   /// </summary>
   [DllImport("advapi32.dll", SetLastError = true)]
   public static extern int
   CryptExportKey(nint key, nint exportKey, int blobType,
       int flags, nint data, ref int dataSize);

   /// <summary>
   /// Pointer and byte-array overloads of the same entry point, chosen by how the parameter value
   /// is held.
   /// </summary>
   [DllImport("advapi32.dll", SetLastError = true)]
   public static extern int
   CryptSetKeyParam(nint key, int parameter,
       nint data, int flags);

   [DllImport("advapi32.dll", SetLastError = true)]
   public static extern int
   CryptSetKeyParam(nint key, int parameter,
       byte[] data, int flags);

   [DllImport("advapi32.dll", SetLastError = true)]
   public static extern int
   CryptGenRandom(nint provider, int length, byte[] buffer);

   /// <summary>
   /// The Size fields of both structs are read by the native code to identify the struct layout and
   /// are expected to hold their marshalled sizes.
   /// </summary>
   [DllImport("crypt32.dll", SetLastError = true)]
   public static extern int
   CertVerifyCertificateChainPolicy(nint policyOid, IntPtr chainContext,
       ref ChainPolicyParameters policyParameters,
       ref ChainPolicyStatus policyStatus);

   /// <summary>
   /// Strings are marshalled as pointers to UTF-16 text. The struct is passed by reference to
   /// CertSetCertificateContextProperty.
   /// </summary>
   [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
   public struct CryptKeyProvInfo
   {
      [MarshalAs(UnmanagedType.LPWStr)]
      public string ContainerName;

      [MarshalAs(UnmanagedType.LPWStr)]
      public string ProviderName;
      public int ProviderType;
      public uint Flags;
      public int ParamCount;
      public IntPtr Params;
      public int KeySpec;
   }

   [StructLayout(LayoutKind.Sequential)]
   public struct CertUsageSet
   {
      public int Count;
      public IntPtr Identifiers;
   }

   [StructLayout(LayoutKind.Sequential)]
   public struct CertUsageMatch
   {
      public ushort MatchType;
      public CertUsageSet Usage;
   }

   [StructLayout(LayoutKind.Sequential)]
   public struct CertChainPara
   {
      public IntPtr Size;
      public CertUsageMatch RequestedUsage;
   }

   /// <summary>
   /// Pack = 1 leaves no padding, so the header is 1+1+2+4+4+4+4 = 20 bytes and fields sit at fixed
   /// offsets when read from a key blob.
   /// </summary>
   [StructLayout(LayoutKind.Sequential, Pack = 1)]
   public struct RsaPublicKeyBlobHeader
   {
      public byte KeyType;
      public byte Version;
      public short Reserved;
      public uint KeyAlgorithm;
      public uint Attributes;
      public uint Reserved1;
      public uint Reserved2;
   }

   [StructLayout(LayoutKind.Sequential)]
   public struct CryptoProviderInfo
   {
      public int Type;
      public int Flags;
      public int Index;
      [MarshalAs(UnmanagedType.LPWStr)]
      public string Name;
   }

   [StructLayout(LayoutKind.Sequential)]
   public struct ChainPolicyParameters
   {
      public int Size;
      public int Flags;
      public IntPtr ExtraPolicyParameters;
   }

   [StructLayout(LayoutKind.Sequential)]
   public struct ChainPolicyStatus
   {
      public int Size;
      public int Error;
      public int ChainIndex;
      public int ElementIndex;
      public IntPtr ExtraPolicyStatus;
   }

   [StructLayout(LayoutKind.Sequential)]
   public struct CryptAlgorithmParam
   {
      public int Kind;
      public IntPtr Data;
   }

   [StructLayout(LayoutKind.Sequential)]
   public struct CryptAlgorithmData
   {
      [MarshalAs(UnmanagedType.LPStr)]
      public string Identifier;
      public CryptAlgorithmParam Parameters;
   }

   [StructLayout(LayoutKind.Sequential)]
   public struct CertContextInfo
   {
      public int Size;
      public int Flags;
      public IntPtr Store;
      public CryptAlgorithmData Algorithm;
      public IntPtr Context;
      public int Index;
      public int Count;
   }

   [StructLayout(LayoutKind.Sequential)]
   public struct ChainElementInfo
   {
      public int Size;
      public int Flags;
      public int Status;
      public IntPtr Handle;
      public int Index;
   }

   /// <summary>
   /// Uses double-checked locking: a lock-free read for the common case, then a second check under
   /// SyncRoot before computing.
   /// </summary>
   public static bool IsCngAvailable
   {
      get
      {
         // The field is copied to a local so that the null check reads it only once.
         bool? cached = cngAvailable;
         if (cached.HasValue)
         {
            return cngAvailable.Value;
         }

         lock (SyncRoot)
         {
            // Another thread may have filled the cache while this one waited for the lock.
            if (cngAvailable.HasValue)
            {
               return cngAvailable.Value;
            }

            // Only the Windows NT and CE platforms run the native probe; any platform not listed
            // is cached as false without loading a native library.
            switch (Environment.OSVersion.Platform)
            {
               case PlatformID.Win32NT:
               case PlatformID.WinCE:
                  cngAvailable = IsCryptoApiUsable();
                  break;

               case PlatformID.Win32Windows:
                  cngAvailable = true;
                  break;

               default:
                  cngAvailable = false;
                  break;
            }
         }

         // Every path reaching here has set cngAvailable inside the lock, so Value cannot throw.
         return cngAvailable.Value;
      }
   }

   /// <summary>
   /// An explicit static constructor keeps the type from being marked beforefieldinit, so static
   /// fields are initialized just before the first access to the type.
   /// </summary>
   static NCryptNative()
   {
   }

   static bool IsCryptoApiUsable()
   {
      // Returns false without touching native code when ArgumentValidator.IsUnsupported is set.
      if (ArgumentValidator.IsUnsupported)
      {
         return false;
      }

      // Any exception from the probe, such as failure to load advapi32.dll or its entry point,
      // yields false; a probe that returns normally yields true.
      try
      {
         ProbeCryptoApi();
         return true;
      }
      catch
      {
         return false;
      }
   }

   static void ProbeCryptoApi()
   {
      // Asks for a default context with null container and provider, type 0 and flags 0, and
      // releases it only on success. A zero return does not throw, so only a failure to bind the
      // native call reaches the catch.
      if (CryptAcquireContextW(out nint provider,
              null, null, 0, 0) != 0)
      {
         CryptReleaseContext(provider, 0);
      }
   }

   /// <summary>
   /// Same check as ThrowCryptoApiErrorWithMessage, but with an empty message.
   /// </summary>
   public static void ThrowCryptoApiError(int result)
   {
      ThrowCryptoApiErrorWithMessage(result, String.Empty);
   }

   public static void ThrowCryptoApiErrorWithMessage(int result, string message)
   {
      // CryptoAPI returns zero on failure. Any nonzero result returns without reading the last
      // error.
      if (result == 0)
      {
         // Valid only because the imports set SetLastError = true, and it must be read before
         // another P/Invoke overwrites it.
         int error = Marshal.GetLastWin32Error();

         throw new CryptographicException(StringFormatter.xhh("CryptoApi error: (0x{0:X8}) {1}", error, message));
      }
   }

   public static void ThrowCngError(int status)
   {
      // CNG reports success as zero. For example, a status of -1 is formatted by {0:X8} as
      // FFFFFFFF in the message.
      if (status != 0)
      {
         throw new CryptographicException(StringFormatter.xhg("CNG error (0x{0:X8}).", status));
      }
   }

   /// <summary>
   /// Moves bit 20 to bit 42, bit 26 to bit 39 and bit 27 to bit 34, clearing each source bit.
   /// </summary>
   public static long MapKeyFlags(long flags)
   {
      if (flags == 0)
      {
         return 0;
      }

      long mapped = flags;
      // Example: flags = 1048576 | 1 becomes 4398046511104 | 1 = 4398046511105, and the two
      // remaining checks see neither of their bits.
      if ((mapped & 1048576) != 0)
      {
         mapped = (mapped & ~(long)1048576) | 4398046511104;
      }

      if ((mapped & 67108864) != 0)
      {
         mapped = (mapped & ~(long)67108864) | 549755813888;
      }

      if ((mapped & 134217728) != 0)
      {
         mapped = (mapped & ~(long)134217728) | 17179869184;
      }

      // None of the target bits is a source bit, so the order of the three steps does not change
      // the result, and all other bits pass through unchanged.
      return mapped;
   }
}
