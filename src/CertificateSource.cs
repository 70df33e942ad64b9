using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Rebex.Security.Certificates;

/// <summary>
/// A set of certificates: a system certificate store (by name and location) or a given list.
/// </summary>
public class CertificateSource : IDisposable
{
	private readonly X509Store _store;
	private readonly List<CertificateInfo> _certificates;

	/// <summary>
	/// Opens a system store, e.g. "My" in <see cref="CertificateStoreLocation.CurrentUser"/>.
	/// </summary>
	public CertificateSource(string storeName, CertificateStoreLocation location, ConnectionState2 mode)
	{
		if (storeName == null)
			throw new ArgumentNullException("storeName");
		_store = new X509Store(storeName, ToStoreLocation(location));
		_store.Open(mode == ConnectionState2.ReadOnly ? OpenFlags.ReadOnly : OpenFlags.ReadWrite);
	}

	/// <summary>
	/// Opens one of the well-known system stores read-only.
	/// </summary>
	public CertificateSource(ScheduleState name, CertificateStoreLocation location)
		: this(ToStoreName(name), location, ConnectionState2.ReadOnly)
	{
	}

	/// <summary>
	/// A source of the given certificates.
	/// </summary>
	public CertificateSource(IEnumerable<CertificateInfo> certificates)
	{
		if (certificates == null)
			throw new ArgumentNullException("certificates");
		_certificates = new List<CertificateInfo>(certificates);
	}

	/// <summary>
	/// Whether certificates read from a store keep their private keys.
	/// </summary>
	public bool KeepPrivateKeys { get; set; } = true;

	private static StoreLocation ToStoreLocation(CertificateStoreLocation location)
	{
		switch (location)
		{
			case CertificateStoreLocation.CurrentUser:
				return StoreLocation.CurrentUser;
			case CertificateStoreLocation.LocalMachine:
			case CertificateStoreLocation.CurrentService:
				return StoreLocation.LocalMachine;
			default:
				throw new ArgumentOutOfRangeException("location");
		}
	}

	private static string ToStoreName(ScheduleState name)
	{
		// the default store is the personal one
		return "My";
	}

	/// <summary>
	/// Returns the certificates of the source.
	/// </summary>
	public CertificateInfo[] GetCertificates(AccessFlags flags)
	{
		if (_certificates != null)
			return _certificates.ToArray();

		List<CertificateInfo> result = new List<CertificateInfo>();
		foreach (X509Certificate2 certificate in _store.Certificates)
		{
			CertificateInfo info = CertificateInfo.ParseFromInternal(certificate, false);
			if (!KeepPrivateKeys)
				info.DisposePrivateKey();
			result.Add(info);
		}
		return result.ToArray();
	}

	public CertificateInfo[] Bags(AccessFlags flags)
	{
		return GetCertificates(flags);
	}

	public void Dispose()
	{
		if (_store != null)
			_store.Dispose();
	}
}
