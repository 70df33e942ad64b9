using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using Serilog;


/// <summary>
/// Keeps replaced certificates alive for Lifetime before disposing of them, so connections that
/// still use them can finish.
/// </summary>
static class ResourceReleaser {

	public static TimeSpan Lifetime = TimeSpan.FromMinutes(60);

	static readonly LinkedList<(DateTime expireDate, CertificateInfo cert)> forgettableCerts = new LinkedList<(DateTime, CertificateInfo)>();

	public static void TrackHolder(CertificateChain chain) {
		TrackCertificate( chain.LeafCertificate );
	}

	public static void TrackCertificate(CertificateInfo cert) {
		var now = DateTime.Now;

		// Forget old certificates after some time, in case they expire before we can close all active connections which use them.
		while( forgettableCerts.Count > 0 
			&& forgettableCerts.First.Value.expireDate < now
		) {
			var (expireDate, forgettableCert) = forgettableCerts.First.Value;
			forgettableCerts.RemoveFirst();
			Log.Debug("Forgetting unused certificate {thumb:l}: {cert:l}.",
				forgettableCert.Thumbprint,
				forgettableCert.GetSubject()
			);
			forgettableCert.Dispose();
		}

		// Disposal happens only during a later call. With a constant Lifetime, entries are added
		// in expiry order, so the loop above stops at the first one that has not expired.
		forgettableCerts.AddLast(( expireDate: now.Add(Lifetime), cert ));
	}
}
