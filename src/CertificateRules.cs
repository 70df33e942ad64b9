/*
 * Decides whether a TLS client certificate is accepted by looking up the leaf certificate's
 * thumbprint in allow and deny sets built from JSON. ParseJson and LoadFromFile check the
 * top-level keys, build an instance and cache it by JSON text or file path, so repeated calls
 * return the same object. Instances loaded from a file recheck the file's write time during
 * Evaluate, at most once per CacheTimeoutMs, and swap in new sets when the file has changed. Three
 * nested subclasses ignore the sets and return fixed outcomes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Rebex.Net;
using Serilog;


/// <summary>
/// Decides whether client certificates are accepted, based on lists of allowed and denied certificate thumbprints.
/// </summary>
public class CertificateRules : CertificateValidatorBase {
	/// <summary>
	/// Rejections use the generic Other value rather than a specific reason.
	/// </summary>
	private const TlsCertificateAcceptance DenyResult = TlsCertificateAcceptance.Other;
	private const TlsCertificateAcceptance AllowResult = TlsCertificateAcceptance.Accept;

	/// <summary>
	/// Guards the reload in checkReload so only one thread rereads the file at a time.
	/// </summary>
	private readonly object _syncRoot = new object();
	/// <summary>
	/// Each load replaces these sets as a whole. They stay null for the three fixed policies, whose
	/// Evaluate overrides never read them.
	/// </summary>
	private HashSet<string> _allow;
	private HashSet<string> _deny;
	private string _path;
	/// <summary>
	/// Last write time seen. It starts at the default DateTime, so the first forced check loads the
	/// file.
	/// </summary>
	private DateTime _pathLastWrite;
	/// <summary>
	/// Environment.TickCount64 value, in milliseconds, of the last file check; it drives the
	/// throttle in checkReload.
	/// </summary>
	private long _pathLastCheck;
	/// <summary>
	/// 10-second wait between two checks of the file.
	/// </summary>
	public static int CacheTimeoutMs = 10000;

	/// <summary>
	/// Empty rules. Client certificates are accepted.
	/// </summary>
	public static readonly CertificateRules AcceptPolicyInstance = new AcceptPolicy();

	/// <summary>
	/// Empty rules. Client certificates are rejected.
	/// </summary>
	public static readonly CertificateRules OtherPolicyInstance = new OtherPolicy();

	/// <summary>
	/// Client certificates are accepted when present.
	/// </summary>
	public static readonly CertificateRules NullCertificatePolicyInstance = new NullCertificatePolicy();

	private static readonly string[] Empty = new string[0];
	/// <summary>
	/// Only these two top-level JSON keys are allowed, compared ignoring case.
	/// </summary>
	private static HashSet<string> _keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { nameof(HandlerDefinitions.AllowByThumbprint), nameof(HandlerDefinitions.DenyByThumbprint) };
	/// <summary>
	/// Instance caches keyed by JSON text and by file path; each is locked on itself while it is
	/// read or filled.
	/// </summary>
	private static Dictionary<string, CertificateRules> _cacheStrings = new Dictionary<string, CertificateRules>(StringComparer.OrdinalIgnoreCase);
	private static Dictionary<string, CertificateRules> _cacheFiles = new Dictionary<string, CertificateRules>(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Ctor.
	/// </summary>
	protected CertificateRules() {
	}

	private CertificateRules(HandlerDefinitions definitions) {
		if (definitions == null) throw new ArgumentNullException(nameof(definitions));

		load(definitions);
	}

	private CertificateRules(string path) {
		if (path == null) throw new ArgumentNullException(nameof(path));

		_path = path;
		// The load is forced, so a missing or invalid file throws here instead of leaving the sets
		// unset.
		checkReload(true);
	}

	/// <summary>
	/// Deserializes JSON file with client cert rules definition.
	/// </summary>
	public static CertificateRules LoadFromFile(string path, string? name = null) {
		try {
			lock (_cacheFiles) {
				if (!_cacheFiles.TryGetValue(path, out var r)) {
					Log.Information("Loading client certificate rules: {path:l}.", path);

					// A failed construction throws before Add, so a bad path is not cached and the
					// next call tries again.
					r = new CertificateRules(path);
					_cacheFiles.Add(path, r);
				}
				return r;
			}
		}
		catch (Exception ex) {
			// Any failure, including an unknown key, is rethrown as a validation exception that
			// names the source.
			throw AppConstants.CreateValidationException("Cannot parse " + AppPaths.FormatDescription(path, name) + ": " + ex.Message);
		}
	}

	/// <summary>
	/// Deserializes JSON string with client cert rules definition.
	/// </summary>
	public static CertificateRules ParseJson(string json, string? name = null) {
		try {
			lock (_cacheStrings) {
				// Identical JSON text returns the cached instance without parsing again.
				if (!_cacheStrings.TryGetValue(json, out var r)) {
					EnsureProperties(json);
					var definitions = Newtonsoft.Json.JsonConvert.DeserializeObject<HandlerDefinitions>(json);

					r = new CertificateRules(definitions);
					_cacheStrings.Add(json, r);
				}
				return r;
			}
		}
		catch (Exception ex) {
			throw AppConstants.CreateValidationException("Cannot parse " + name + ": " + ex.Message);
		}
	}

	private void load(HandlerDefinitions definitions, string? name = null) {
		// Missing arrays become empty sets. The comparer ignores case, so a thumbprint matches in
		// upper or lower case.
		_allow = new HashSet<string>(definitions.AllowByThumbprint ?? Empty, StringComparer.OrdinalIgnoreCase);
		_deny = new HashSet<string>(definitions.DenyByThumbprint ?? Empty, StringComparer.OrdinalIgnoreCase);

		Log.Debug(
			$"Loaded client certificate rules: {nameof(HandlerDefinitions.AllowByThumbprint)}=" + _allow.Count +
			", " + nameof(HandlerDefinitions.DenyByThumbprint) + "=" + _deny.Count +
			$"{(name == null ? "" : " (" + name + ")")}" + ".");
	}

	private void checkReload(bool force = false) {
		if (_path == null) return;

		if (!force) {
			// With the default 10000 ms, a call made 5000 ms after the last check returns at once.
			// The tick is read outside the lock, so two threads may both pass and recheck.
			if (Environment.TickCount64 - _pathLastCheck < CacheTimeoutMs) return;
		}

		lock (_syncRoot) {
			_pathLastCheck = Environment.TickCount64;
			var timestamp = FileHelpers.GetLastWriteTime(_path);
			// Only a newer write time triggers a reload; an unchanged or older timestamp keeps the
			// current sets.
			var reload = timestamp > _pathLastWrite;
			if (!reload) return;

			try {
				var json = FileHelpers.ReadFileOrThrow(_path, null);
				EnsureProperties(json);
				var definitions = Newtonsoft.Json.JsonConvert.DeserializeObject<HandlerDefinitions>(json);

				load(definitions, _path);
			}
			catch (Exception ex) {
				// The constructor's forced load passes errors on; later reloads log the error and
				// keep the previously loaded sets.
				if (force) throw;

				Log.Warning("Failed to parse {path:l} file: " + ex.Message + ".", _path);
			}
			finally {
				// Recorded even after a failed parse, so a broken file is reparsed only after it
				// is written again, not at every interval.
				_pathLastWrite = timestamp;
			}
		}
	}

	private static void EnsureProperties(string json) {
		var o = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
		// Rejects any key other than AllowByThumbprint and DenyByThumbprint before the typed
		// deserialization runs.
		foreach (var item in o.Keys) {
			if (!_keys.Contains(item)) throw AppConstants.CreateValidationException("Unknown JSON key '" + item + "'");
		}
	}

	/// <summary>
	/// Returns true when the certificate chain is accepted.
	/// </summary>
	public bool IsAccepted(CertificateChain chain) {
		// No socket or host name is needed; only Accept counts as true.
		var r = Evaluate(null, null, chain);
		return r == TlsCertificateAcceptance.Accept;
	}

	/// <summary>
	/// Decides whether the certificate of the given chain is accepted.
	/// </summary>
	public virtual TlsCertificateAcceptance Evaluate(TlsSocket? socket, string? hostName, CertificateChain? chain) {
		checkReload();

		var thumb = chain?.LeafCertificate?.Thumbprint;

		// Deny is checked first, so a thumbprint in both lists is rejected. A '*' entry matches
		// any non-empty thumbprint, but not a missing certificate.
		if (_deny.Contains(thumb)) return DenyResult;
		if (!string.IsNullOrEmpty(thumb) && _deny.Contains("*")) return DenyResult;

		if (_allow.Contains(thumb)) return AllowResult;
		if (!string.IsNullOrEmpty(thumb) && _allow.Contains("*")) return AllowResult;

		// Neither list matched, which gives the same value as a rejection.
		return TlsCertificateAcceptance.Other;
	}

	private class HandlerDefinitions {
		public string[] AllowByThumbprint = Empty;
		public string[] DenyByThumbprint = Empty;
	}

	private class AcceptPolicy : CertificateRules {
		public override TlsCertificateAcceptance Evaluate(TlsSocket? socket, string? hostName, CertificateChain? chain) {
			var ok = TlsCertificateAcceptance.Accept;
			return ok;
		}
	}

	private class OtherPolicy : CertificateRules {
		public override TlsCertificateAcceptance Evaluate(TlsSocket? socket, string? hostName, CertificateChain? chain) {
			var bad = TlsCertificateAcceptance.Other;
			return bad;
		}
	}

	private class NullCertificatePolicy : CertificateRules {
		public override TlsCertificateAcceptance Evaluate(TlsSocket? socket, string? hostName, CertificateChain? chain) {
			// Accepts any chain whose leaf has a thumbprint; no chain or no thumbprint is
			// rejected.
			if (chain == null) return TlsCertificateAcceptance.Other;

			var thumb = chain.LeafCertificate?.Thumbprint;
			if (thumb == null) return TlsCertificateAcceptance.Other;

			return TlsCertificateAcceptance.Accept;
		}
	}
}
