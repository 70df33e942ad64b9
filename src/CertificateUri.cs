#nullable disable

using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.ExceptionServices;
using Rebex.Security.Certificates;

/// <summary>
/// Represents a certificate reference: either a certificate file path with optional parameters
/// (e.g. <c>cert.pfx;password=secret</c>) or a certificate store query prefixed with <c>cert:</c>.
/// </summary>
public class CertificateUri
{
    // scheme
    private const string schemeName = "cert:";

    // Recognized parameters of a certificate file.
    private static readonly string[] certificateParameters = { "Key", "Password", "pwd" };

    // Recognized parameters of a certificate store.
    private static readonly string[] certificateParametersExtended = { "Thumbprint", "CA", "Root" };

    // All parameters (case insensitive).
    private readonly Dictionary<string, string> dictionary;

    // Original value.
    private readonly string value;

    // Whether the certificate comes from a file or a store.
    private readonly ToggleMode provider;

    // Value of the initial parameter.
    private readonly string source;

    // Full path of the certificate file, or the store specification.
    private readonly string data;

    // Full path of the private key file.
    private readonly string keyData;

    // Password.
    private readonly string password;

    // Store location.
    private readonly CertificateStoreLocation storeLocation;

    // Store path.
    private readonly string storePath;

    // Find value.
    private readonly string findValue;

    // Thumbprint.
    private readonly string thumbprint;

    // Issuer.
    private readonly string issuer;

    // Root.
    private readonly string root;

    /// <summary>
    /// Gets the original value.
    /// </summary>
    public string OriginalValue => this.value;

    /// <summary>
    /// Provider of a certificate (file or store).
    /// </summary>
    public ToggleMode CertificateProvider => this.provider;

    /// <summary>
    /// Gets the value of the initial parameter.
    /// </summary>
    public string Source => this.source;

    /// <summary>
    /// Gets the full path of the certificate file, or the store specification.
    /// </summary>
    public string FilePath => this.data;

    /// <summary>
    /// Gets the full path of the file with the private key.
    /// </summary>
    public string KeyFilePath => this.keyData;

    /// <summary>
    /// Gets the private key password.
    /// </summary>
    public string Password => this.password;

    /// <summary>
    /// Gets certificate store location.
    /// </summary>
    public CertificateStoreLocation StoreLocation => this.storeLocation;

    /// <summary>
    /// Gets certificate store path.
    /// </summary>
    public string StorePath => this.storePath;

    /// <summary>
    /// Gets the value a store certificate is matched against.
    /// </summary>
    public string FindValue => this.findValue;

    /// <summary>
    /// Gets the SHA1 thumbprint of the certificate.
    /// </summary>
    public string Thumbprint => this.thumbprint;

    /// <summary>
    /// Gets the required issuer of the certificate.
    /// </summary>
    public string Issuer => this.issuer;

    /// <summary>
    /// Gets the required root certificate name.
    /// </summary>
    public string Root => this.root;

    /// <summary>
    /// Gets the parameters that were not recognized.
    /// </summary>
    public List<NameValuePair> UnknownParameters => this.unknownParameters;

    private readonly List<NameValuePair> unknownParameters = new List<NameValuePair>();

    private CertificateUri(string value, NameValueList parameters, Dictionary<string, string> dictionary, string relativeTo)
    {
        this.dictionary = dictionary;
        this.value = value;
        // TryParseCore has already checked that the first parameter has an empty name and a
        // non-blank value, so it is always the certificate source.
        this.source = parameters[0].Value;

        // A source that starts with "cert:" (any case) is a store query. Anything else is a file
        // path, so a relative store query without the scheme would be resolved as a file.
        if (StringExtensions.StartsWithIgnoreCase(Source, schemeName))
        {
            provider = ToggleMode.Store;
            data = Source.Substring(schemeName.Length);
            var store = CertificateUriParser.ParseCertificateUri(FilePath);
            storeLocation = store.Item1;
            storePath = store.Item2;
            findValue = store.Item3;
        }
        else
        {
            provider = ToggleMode.File;
            // File paths are made absolute here, against the Filter folder if one is set, or else
            // against the current directory. This fixes them at parse time, so later changes to
            // the working directory have no effect.
            if (string.IsNullOrEmpty(relativeTo))
                data = Path.GetFullPath(Source);
            else
                data = Path.GetFullPath(Path.Combine(relativeTo, Source));
        }

        // Which names count as recognized depends on the provider. For example, Key and Password
        // on a store query, or Thumbprint on a file, still set their fields below but are also
        // listed as unknown. Unless Persistent is set, that makes parsing fail.
        string[] recognized = CertificateProvider == ToggleMode.Store ? certificateParametersExtended : certificateParameters;
        for (int i = 1; i < parameters.Count; i++)
        {
            string name = parameters[i].Name;
            if (StringExtensions.EqualsIgnoreCase(name, "Key"))
                keyData = parameters[i].Value;
            else if (StringExtensions.EqualsIgnoreCase(name, "Password") || StringExtensions.EqualsIgnoreCase(name, "pwd"))
                password = parameters[i].Value;
            else if (StringExtensions.EqualsIgnoreCase(name, "Thumbprint"))
                thumbprint = parameters[i].Value;
            else if (StringExtensions.EqualsIgnoreCase(name, "CA"))
                issuer = parameters[i].Value;
            else if (StringExtensions.EqualsIgnoreCase(name, "Root"))
                root = parameters[i].Value;

            if (!StringExtensions.ContainsIgnoreCase(recognized, name))
                UnknownParameters.Add(parameters[i]);
        }

        // The key path is resolved after the loop, against the same base as the certificate, so it
        // ends up next to a relative certificate path.
        if (!string.IsNullOrEmpty(KeyFilePath))
        {
            if (string.IsNullOrEmpty(relativeTo))
                keyData = Path.GetFullPath(KeyFilePath);
            else
                keyData = Path.GetFullPath(Path.Combine(relativeTo, KeyFilePath));
        }
    }

    /// <summary>
    /// Gets a parameter value.
    /// </summary>
    /// <param name="parameterName">Name of the parameter.</param>
    /// <returns>Value of the parameter or <c>null</c> if the parameter is not present.</returns>
    [System.Runtime.CompilerServices.IndexerName("Parameters")]
    public string this[string parameterName] => this.dictionary.TryGetValue(parameterName, out var value) ? value : null;

    /// <summary>
    /// Default delegate to choose one of multiple certificates.
    /// </summary>
    public static readonly ExpressionTransform DefaultCallback = (_, certificates) =>
        {
            // Empty or null input selects nothing, which callers report as NotFound. A single
            // candidate is returned without any checks.
            if (certificates == null || certificates.Count == 0) return null;
            if (certificates.Count == 1) return certificates[0];

            // A certificate counts as valid only if it is already effective and still has more
            // than 48 hours left. For example, at 10:00 a certificate that expires at 09:00 the
            // next day (23 hours left) ranks as not valid.
            var now = DateTime.Now;
            var validUntil = now.AddHours(48);
            Func<CertificateInfo, bool> isValidWithin = c => c.GetEffectiveDate() <= now && c.GetExpirationDate() > validUntil;

            // The candidates are ranked by three rules in order: trusted beats untrusted, then
            // valid beats not valid, then the later effective date wins. A later rule is used only
            // when the earlier ones tie. On a full tie the earlier entry in the list is kept.
            CertificateChain outputCertificate = certificates[0];
            for (var i = 1; i < certificates.Count; i++)
            {
                var iThCert = certificates[i].LeafCertificate;
                var bestCert = outputCertificate.LeafCertificate;

                if (iThCert.IsTrusted() != bestCert.IsTrusted())
                {
                    if (iThCert.IsTrusted())
                        outputCertificate = certificates[i];
                    // The continue stops a trusted but not valid certificate from being compared
                    // on validity or date against an untrusted one.
                    continue;
                }

                bool iThValid = isValidWithin(iThCert);
                if (iThValid != isValidWithin(bestCert))
                {
                    if (iThValid)
                        outputCertificate = certificates[i];
                    continue;
                }

                // prefer newest
                if (iThCert.GetEffectiveDate() > bestCert.GetEffectiveDate())
                    outputCertificate = certificates[i];
            }

            return outputCertificate;
        };

    /// <summary>
    /// The default selector, under the name the tunnel binding uses.
    /// </summary>
    public static ExpressionTransform DefaultChainSelector => DefaultCallback;

    /// <summary>
    /// Parses a certificate URI.
    /// </summary>
    /// <param name="uri">The certificate URI.</param>
    /// <param name="parseSettings">Parse settings.</param>
    /// <exception cref="T:System.ArgumentNullException"><paramref name="uri" /> is <c>null</c>.</exception>
    public static CertificateUri Parse(string uri, SubscriptionOptions parseSettings = null)
    {
        if (uri == null)
            throw new ArgumentNullException("uri");

        StatusCode status = TryParseCore(uri, out CertificateUri result, parseSettings);
        if (status != StatusCode.Success)
            throw new CertificateLoadException(uri, status, null);

        return result;
    }

    /// <summary>
    /// Attempts to parse the string to a certificate URI.
    /// </summary>
    /// <param name="value">A string containing the uri to convert.</param>
    /// <param name="uri">When this method returns, contains the parsed uri if the conversion succeeded, a <c>null</c> reference if the conversion failed.</param>
    /// <param name="parseSettings">Parse settings.</param>
    /// <returns><c>true</c> if parse operation was successful, <c>false</c> otherwise.</returns>
    public static bool TryParse(string value, out CertificateUri uri, SubscriptionOptions parseSettings = null) => TryParseCore(value, out uri, parseSettings) == StatusCode.Success;

    internal static StatusCode TryParseCore(string value, out CertificateUri uri, SubscriptionOptions parseSettings)
    {
        uri = null;
        try
        {
            if (value == null)
                return StatusCode.InvalidFormat;

            if (!NameValueParser.TryParse(value, out NameValueList parameters, true, false) || parameters == null || parameters.Count == 0)
                return StatusCode.InvalidFormat;

            // An empty name marks the leading bare value. If the first item is a named pair, there
            // is no source to parse.
            if (parameters[0].Name != "" || string.IsNullOrWhiteSpace(parameters[0].Value))
                return StatusCode.InvalidFormat;

            var dictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Keys are compared ignoring case, so "Key=a;key=b" gives DuplicateParameter.
            for (int i = 1; i < parameters.Count; i++)
            {
                if (dictionary.ContainsKey(parameters[i].Name))
                    return StatusCode.DuplicateParameter;
                dictionary.Add(parameters[i].Name, parameters[i].Value);
            }

            // The Filter setting is used only as the base folder for relative file paths.
            var result = new CertificateUri(value, parameters, dictionary, parseSettings != null ? parseSettings.Filter : null);
            if (result.CertificateProvider == ToggleMode.Store)
            {
                // A store location left at its default value means the query named no usable
                // location.
                if (result.StoreLocation == default(CertificateStoreLocation))
                    return StatusCode.InvalidStoreLocation;
                // A store query must name something to search for. "*" selects every certificate
                // that passes the filters.
                if (string.IsNullOrEmpty(result.FindValue))
                    return StatusCode.InvalidFormat;
            }

            // Unknown parameters are rejected unless Persistent is set. Even then they stay
            // available through UnknownParameters and the indexer.
            parseSettings = parseSettings ?? SubscriptionOptions.Defaults;
            if (!parseSettings.Persistent && result.UnknownParameters.Count > 0)
                return StatusCode.UnknownParameter;

            uri = result;
            return StatusCode.Success;
        }
        catch
        {
            return StatusCode.InvalidFormat;
        }
    }

    /// <summary>
    /// Loads a certificate and its private key from the location described by this uri.
    /// </summary>
    /// <param name="parseSettings">Load settings.</param>
    /// <returns>The certificate and its private key.</returns>
    public CertificateChain Load(SubscriptionOptions parseSettings = null) => LoadCore(parseSettings, null);

    /// <summary>
    /// Loads a certificate and its private key from the location described by this uri.
    /// </summary>
    /// <param name="parseCertificateCallback">A callback that is used to select a certificate if multiple certificates are accessible.</param>
    /// <returns>The certificate and its private key.</returns>
    public CertificateChain LoadWithSelector(ExpressionTransform parseCertificateCallback) => LoadCore(null, parseCertificateCallback);

    internal CertificateChain LoadCore(SubscriptionOptions parseSettings, ExpressionTransform parseCertificateCallback)
    {
        ConnectResult result = FindCertificates(parseSettings, parseCertificateCallback);
        if (result.Status != StatusCode.Success)
            throw new CertificateLoadException(OriginalValue, result.Status, result.Error);

        return result.Credential;
    }

    /// <summary>
    /// Try to load a certificate and its private key from the location described by this uri.
    /// </summary>
    /// <param name="certificate">An instance of loaded certificate.</param>
    /// <param name="parseSettings">Load settings.</param>
    /// <returns>
    /// <c>true</c> when the certificate and private key are loaded, <c>false</c> otherwise.
    /// </returns>
    public bool TryLoad(out CertificateChain certificate, SubscriptionOptions parseSettings = null) => TryLoadCore(out certificate, parseSettings, null).Code == StatusCode.Success;

    /// <summary>
    /// Try to load a certificate and its private key from the location described by this uri.
    /// </summary>
    /// <param name="certificate">An instance of loaded certificate.</param>
    /// <param name="parseCertificateCallback">A callback that is used to select a certificate if multiple certificates are accessible.</param>
    /// <returns>
    /// <c>true</c> when the certificate and private key are loaded, <c>false</c> otherwise.
    /// </returns>
    public bool TryLoadWithSelector(out CertificateChain certificate, ExpressionTransform parseCertificateCallback) => TryLoadCore(out certificate, null, parseCertificateCallback).Code == StatusCode.Success;

    /// <summary>
    /// Tries to load a certificate and private key.
    /// </summary>
    /// <param name="certificate">An instance of loaded certificate.</param>
    /// <param name="result">Result of the operation.</param>
    /// <param name="parseSettings">Load settings.</param>
    /// <returns>
    /// <c>true</c> when the certificate and private key are loaded, <c>false</c> otherwise.
    /// </returns>
    public bool TryLoadDetailed(out CertificateChain certificate, out CertificateErrorInfo result, SubscriptionOptions parseSettings = null)
    {
        CertificateErrorInfo internalResult;
        result = internalResult = TryLoadCore(out certificate, parseSettings, null);
        return internalResult.Code == StatusCode.Success;
    }

    internal CertificateErrorInfo TryLoadCore(out CertificateChain certificate, SubscriptionOptions parseSettings, ExpressionTransform parseCertificateCallback)
    {
        try
        {
            ConnectResult result = FindCertificates(parseSettings, parseCertificateCallback);
            if (result.Status == StatusCode.Success)
            {
                certificate = result.Credential;
                // A default CertificateErrorInfo stands for success. Callers check Code against
                // StatusCode.Success.
                return default(CertificateErrorInfo);
            }

            certificate = null;
            return new CertificateErrorInfo(OriginalValue, result.Status, null);
        }
        catch (Exception ex)
        {
            certificate = null;
            return new CertificateErrorInfo(OriginalValue, StatusCode.Error, ex);
        }
    }

    internal ConnectResult FindCertificates(SubscriptionOptions parseSettings, ExpressionTransform parseCertificateCallback)
    {
        if (provider == ToggleMode.Store)
            return BuildCertificateSystemStore(parseSettings ?? SubscriptionOptions.Defaults, parseCertificateCallback);

        return BuildCertificateFile(parseSettings ?? SubscriptionOptions.Defaults, parseCertificateCallback);
    }

    private ConnectResult BuildCertificateSystemStore(SubscriptionOptions parseSettings, ExpressionTransform parseCertificateCallback)
    {
        // The store is disposed in the finally block on every path. The chains that are returned
        // are built from its certificates and are not tied to the open store.
        CertificateSource store = null;
        try
        {
            CertificateInfo[] certificates;
            try
            {
                store = new CertificateSource(StorePath, StoreLocation, ConnectionState2.ReadOnly);
            }
            catch (Exception ex)
            {
                return new ConnectResult(StatusCode.StoreOpenFailed, ex);
            }

            try
            {
                certificates = store.GetCertificates(AccessFlags.All);
            }
            catch (Exception ex)
            {
                return new ConnectResult(StatusCode.StoreReadFailed, ex);
            }

            // An exception while reading one certificate skips only that certificate, and only the
            // last such error is kept. It is reported as SearchFailed only when nothing matched.
            // If anything matched, the error is dropped.
            Exception searchError = null;
            var matches = new List<CertificateInfo>();
            for (int i = 0; i < certificates.Length; i++)
            {
                CertificateInfo certificate = certificates[i];
                // The thumbprint read by the Thumbprint filter is cached so the SHA1 FindValue
                // check can reuse it.
                string certificateThumbprint = null;
                try
                {
                    // Issuer and Thumbprint narrow every kind of query, including "*".
                    if (!string.IsNullOrEmpty(Issuer) && !StringExtensions.EqualsIgnoreCase(Issuer, certificate.GetIssuerName().ToDisplayString()))
                        continue;

                    if (!string.IsNullOrEmpty(Thumbprint) && !StringExtensions.EqualsIgnoreCase(Thumbprint, certificateThumbprint = certificate.Thumbprint))
                        continue;

                    if (FindValue == "*")
                    {
                        matches.Add(certificate);
                        continue;
                    }

                    // A FindValue that looks like SHA1 hex is also tried as a thumbprint. If that
                    // fails, it is still compared against the common name and the alternative
                    // names.
                    if (StringExtensions.IsSha1Hex(FindValue) && StringExtensions.EqualsIgnoreCase(FindValue, certificateThumbprint ?? certificate.Thumbprint))
                    {
                        matches.Add(certificate);
                        continue;
                    }

                    if (StringExtensions.EqualsIgnoreCase(FindValue, certificate.GetCommonName()))
                    {
                        matches.Add(certificate);
                        continue;
                    }

                    foreach (string name in certificate.GetAlternativeNames())
                    {
                        if (StringExtensions.EqualsIgnoreCase(FindValue, name))
                        {
                            matches.Add(certificate);
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    searchError = ex;
                }
            }

            if (matches.Count == 0)
            {
                if (searchError == null)
                    return new ConnectResult(StatusCode.NotFound, null);
                return new ConnectResult(StatusCode.SearchFailed, searchError);
            }

            // With AutoReconnect, certificates without a private key are dropped before any chains
            // are built. i-- keeps the index on the element that moved into the removed slot.
            if (parseSettings.AutoReconnect)
            {
                for (int i = 0; i < matches.Count; i++)
                {
                    if (!matches[i].HasPrivateKey())
                    {
                        matches[i].Dispose();
                        matches.RemoveAt(i--);
                    }
                }

                if (matches.Count == 0)
                    return new ConnectResult(StatusCode.PrivateKeyMissing, null);
            }

            Exception chainError = null;
            var chains = new List<CertificateChain>(matches.Count);
            for (int i = 0; i < matches.Count; i++)
            {
                try
                {
                    CertificateChain chain = CertificateChain.BuildFrom(matches[i]);
                    if (chain == null || chain.LeafCertificate == null)
                        continue;
                    // The leaf of the built chain is checked again for a private key, because it
                    // is a separate object from the store entry.
                    if (parseSettings.AutoReconnect && !chain.LeafCertificate.HasPrivateKey())
                        continue;
                    chains.Add(chain);
                }
                catch (Exception ex)
                {
                    // As with search errors, only the last chain error is kept, and it is reported
                    // only if no chain could be built.
                    chainError = ex;
                }
            }

            if (chains.Count == 0)
                return new ConnectResult(StatusCode.ChainBuildFailed, chainError);

            // Root compares the common name of the chain's top certificate. Chains with no root
            // certificate are removed when Root is given.
            if (!string.IsNullOrEmpty(Root))
            {
                for (int i = 0; i < chains.Count; i++)
                {
                    CertificateInfo rootCertificate = chains[i].RootCertificate;
                    if (rootCertificate == null || !StringExtensions.EqualsIgnoreCase(Root, rootCertificate.GetCommonName()))
                    {
                        chains[i].Dispose();
                        chains.RemoveAt(i--);
                    }
                }
            }

            if (chains.Count == 0)
                return new ConnectResult(StatusCode.NotFound, null);

            // Selector precedence: an explicit callback, then the Target setting, then
            // DefaultCallback. The store path always has a selector.
            parseCertificateCallback = parseCertificateCallback ?? parseSettings.Target ?? DefaultCallback;
            CertificateChain selected = parseCertificateCallback(this, chains);
            if (selected == null)
                return new ConnectResult(StatusCode.NotFound, null);
            if (selected.LeafCertificate == null)
                return new ConnectResult(StatusCode.CertificateMissing, null);
            // The choice is checked again because a custom selector may return a chain that is not
            // in the list.
            if (parseSettings.AutoReconnect && !selected.LeafCertificate.HasPrivateKey())
                return new ConnectResult(StatusCode.PrivateKeyMissing, null);

            return new ConnectResult(selected);
        }
        finally
        {
            store?.Dispose();
        }
    }

    private ConnectResult BuildCertificateFile(SubscriptionOptions parseSettings, ExpressionTransform parseCertificateCallback)
    {
        // The loaded chain is disposed only when no result is returned. Once succeeded is set,
        // ownership passes to the caller.
        bool succeeded = false;
        CertificateChain certificate = null;
        try
        {
            // A missing file is reported as NotFound before any format is tried.
            if (!File.Exists(FilePath))
                return new ConnectResult(StatusCode.NotFound, null);

            try
            {
                certificate = LoadCertificateFromFile(parseSettings);
            }
            catch (Exception ex)
            {
                return new ConnectResult(StatusCode.CertificateLoadFailed, ex);
            }

            if (certificate.LeafCertificate == null)
                return new ConnectResult(StatusCode.CertificateMissing, null);

            if (!string.IsNullOrEmpty(KeyFilePath))
            {
                if (!File.Exists(KeyFilePath))
                    return new ConnectResult(StatusCode.KeyFileNotFound, null);

                try
                {
                    var key = new AsymmetricPrivateKey();
                    // A missing password is passed as an empty string, both for the key file and
                    // for PFX loading.
                    key.Load(KeyFilePath, Password ?? "");
                    // The separate key is attached to the leaf only, after the certificate has
                    // loaded. A key file that fails to load is reported as KeyLoadFailed, not
                    // CertificateLoadFailed.
                    certificate.LeafCertificate.AttachPrivateKey(key, false);
                }
                catch (Exception ex)
                {
                    return new ConnectResult(StatusCode.KeyLoadFailed, ex);
                }
            }

            if (parseSettings.AutoReconnect && !certificate.LeafCertificate.HasPrivateKey())
                return new ConnectResult(StatusCode.PrivateKeyMissing, null);

            // Unlike the store path, there is no DefaultCallback here. Without a selector the
            // single loaded chain is returned as it is.
            parseCertificateCallback = parseCertificateCallback ?? parseSettings.Target;
            CertificateChain selected = parseCertificateCallback == null
                ? certificate
                : parseCertificateCallback(this, new CertificateChain[] { certificate });
            // A selector may reject the only candidate. The chain is then disposed in the finally
            // block.
            if (selected == null)
                return new ConnectResult(StatusCode.NotFound, null);

            succeeded = true;
            return new ConnectResult(selected);
        }
        finally
        {
            if (!succeeded)
                certificate?.Dispose();
        }
    }

    private CertificateChain LoadCertificateFromFile(SubscriptionOptions parseSettings)
    {
        // The format suggested by the extension is tried first and its error is remembered. That
        // format is not tried again, and the other formats follow in a fixed order: PFX, PKCS#7,
        // plain certificates, then a single certificate file.
        bool tryPfx = true;
        bool tryPkcs7 = true;
        bool tryCertificateFile = true;
        Exception firstError = null;

        // The extension is compared in lower case. A path with no extension yields "" and goes
        // straight to the fallback order.
        string extension = (Path.GetExtension(FilePath) ?? "").ToLowerInvariant();

        // try the format suggested by the extension first
        if (extension == ".pfx" || extension == ".p12")
        {
            try
            {
                return CertificateChain.LoadPfx(FilePath, Password ?? "", parseSettings.KeyOptions);
            }
            catch (Exception ex)
            {
                firstError = ex;
                tryPfx = false;
            }
        }
        else if (extension == ".p7b")
        {
            try
            {
                return CertificateChain.LoadPkcs7(FilePath);
            }
            catch (Exception ex)
            {
                firstError = ex;
                tryPkcs7 = false;
            }
        }
        else if (extension == ".crt" || extension == ".cer" || extension == ".der")
        {
            try
            {
                return CertificateChain.LoadCertificates(FilePath);
            }
            catch (Exception ex)
            {
                firstError = ex;
                tryCertificateFile = false;
            }
        }

        if (tryPfx)
        {
            try
            {
                return CertificateChain.LoadPfx(FilePath, Password ?? "", parseSettings.KeyOptions);
            }
            catch
            {
            }
        }

        if (tryPkcs7)
        {
            try
            {
                return CertificateChain.LoadPkcs7(FilePath);
            }
            catch
            {
            }
        }

        if (tryCertificateFile)
        {
            try
            {
                return CertificateChain.LoadCertificates(FilePath);
            }
            catch
            {
            }
        }

        try
        {
            CertificateInfo certificate = CertificateInfo.LoadFromFile(FilePath);
            // A self-signed certificate (issuer equal to subject) becomes a one-element chain
            // without chain building.
            if (certificate.GetIssuerName().Equals((object)certificate.GetSubjectName()))
                return new CertificateChain(new CertificateInfo[] { certificate });

            return CertificateChain.BuildFrom(certificate);
        }
        catch (Exception ex)
        {
            // If the extension pointed to a format, its error is rethrown in preference to the
            // last fallback error, with the original stack trace kept.
            ExceptionDispatchInfo.Throw(firstError ?? ex);
            // Throw never returns. This line only satisfies the compiler's check that every path
            // returns or throws.
            throw;
        }
    }

    /// <summary>
    /// Returns a string that represents the current uri.
    /// </summary>
    /// <returns>The original uri.</returns>
    public override string ToString() => OriginalValue;
}
