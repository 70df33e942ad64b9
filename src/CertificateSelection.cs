/*
 * Looks up a certificate by thumbprint or subject across the current service, current user and
 * local machine stores, relaxing its fitness rules step by step. FindCertificate walks four flag
 * pairs and tries every store for each pair through InternalFindCertificate. That method narrows a
 * store's certificates by thumbprint, then by subject name, then by full subject text, and hands
 * each set to FindBestCertificate. FindBestCertificate filters by validity period and
 * server-authentication key usage according to the flags, and PickNewest picks among what remains.
 */
using Rebex.Security.Certificates;
using System;
using System.Collections.Generic;
using System.Linq;

internal static class CertificateSelection
{
    /// <summary>
    /// Find the requested certificate in all known certificate stores
    /// </summary>
    public static (CertificateInfo?, CertificateStoreLocation) FindCertificate(
        CertificateRegistry certStoreFactory, 
        string certName
        )
    {
        // Flag pairs run from strictest to loosest, so a weaker match in an earlier store is
        // passed over until every store has failed the stricter pass. With (true, true) only
        // certificates both in date and fit for server use are accepted, and with (false, false)
        // any match is.
        var spots = new (bool, bool)[] { (true, true), (true, false), (false, true), (false, false) };
        foreach (var it in spots)
        {
            var (includeCommonName, includeSigningCert) = it;
            var locations = new (ScheduleState, CertificateStoreLocation)[]
            {
                (ScheduleState.Default, CertificateStoreLocation.CurrentService),
                (ScheduleState.Default, CertificateStoreLocation.CurrentUser),
                (ScheduleState.Default, CertificateStoreLocation.LocalMachine),
            };
            foreach (var spot in locations)
            {
                var (certType, storeLocationInternal) = spot;
                var found = InternalFindCertificate(certStoreFactory, certType, storeLocationInternal, certName, includeCommonName, includeSigningCert);
                if (found != null)
                    return (found, storeLocationInternal);
            }
        }

        return (null, CertificateStoreLocation.None);
    }

    private static CertificateInfo? InternalFindCertificate(
        CertificateRegistry certStoreFactory,
        ScheduleState certType,
        CertificateStoreLocation lookFrom,
        string certName,
        bool includeCommonName,
        bool includeSigningCert)
    {
        // Separators are stripped so input such as "AB:CD:..." or "ab cd ..." compares against the
        // bare thumbprint. Only the length is checked, so any 40-character result is tried as a
        // thumbprint before the name searches.
        var certNameForHex = certName.Replace(" ", "").Replace("-", "").Replace(":", "").Replace(".", "");
        var isHex = certNameForHex.Length == 40;

        CertificateInfo? found = null;
        var allCerts = certStoreFactory.GetCertificates(certType, lookFrom);
        if (isHex)
        {
            var perfectMatches = allCerts.Where(it => string.Equals(it.Thumbprint, certNameForHex, StringComparison.OrdinalIgnoreCase));
            found = FindBestCertificate(perfectMatches, includeCommonName, includeSigningCert);
        }

        if (found == null)
        {
            // Compares each subject name ordinally and case-sensitively, and runs whenever the
            // thumbprint step found nothing, including for 40-character input.
            var partialMatches = allCerts.Where(it => it.GetSubjectNames().Any(name => string.Equals(name, certName, StringComparison.Ordinal)));
            found = FindBestCertificate(partialMatches, includeCommonName, includeSigningCert);
        }

        if (found == null)
        {
            // As a last step, compares the whole subject text as one string.
            var issuerMatches = allCerts.Where(it => string.Equals(it.GetSubject().ToString(), certName, StringComparison.Ordinal));
            found = FindBestCertificate(issuerMatches, includeCommonName, includeSigningCert);
        }

        if (found == null)
            return null;

        // Only a certificate that was actually selected is passed back to the registry.
        certStoreFactory.AddCertificate(found);
        return found;
    }

    private static CertificateInfo? FindBestCertificate(IEnumerable<CertificateInfo> choices, bool requireExternal, bool requireCertSign)
    {
        // Both bounds are inclusive and are compared with local time from DateTime.Now.
        static bool IsValidPeriod(CertificateInfo it) => it.GetNotBefore() <= DateTime.Now && DateTime.Now <= it.GetNotAfter();
        static bool IsValidSigning(CertificateInfo it)
        {
            // Server certificates:
            // * no extended key usage restriction
            //   or
            // * 1.3.6.1.5.5.7.3.1 (Server authentication)
            //   or
            // * 2.5.29.37.0 (Any extended key usage)
            var allUsages = it.GetExtendedKeyUsages();
            return allUsages == null || allUsages.Contains("2.5.29.37.0") || allUsages.Contains("1.3.6.1.5.5.7.3.1");
        }

        static bool IsValid(CertificateInfo it) => IsValidPeriod(it) && IsValidSigning(it);

        CertificateInfo? found;
        // A lone candidate goes through the same validity and key-usage checks as several would,
        // according to the flags.
        if (!choices.Any())
            return null;

        // is it fit for TLS and valid now?
        found = PickNewest(choices.Where(IsValid));
        if (found != null)
            return found;

        // The later passes run only when the first found nothing. Each fallback belongs to exactly
        // one flag combination, so with both flags true nothing short of IsValid is accepted.
        if (!requireExternal && requireCertSign)
        {
            found = PickNewest(choices.Where(IsValidPeriod));
            // or just valid now
            if (found != null)
                return found;
        }

        if (requireExternal && !requireCertSign)
        {
            found = PickNewest(choices.Where(IsValidSigning));
            // or just fit for TLS (could be dead now)
            if (found != null)
                return found;
        }

        // just newest then
        if (!requireCertSign && !requireExternal)
            return PickNewest(choices);

        // Reached when a fallback pass matched nothing, or when both flags are true and no
        // certificate passed IsValid.
        return null;
    }

    private static CertificateInfo? PickNewest(IEnumerable<CertificateInfo> choices)
    {
        CertificateInfo? best = null;
        foreach (var it in choices)
        {
            if (best == null)
            {
                best = it;
                continue;
            }

            // The strict comparison keeps the earlier candidate when NotBefore values are equal,
            // so ties go to the first in enumeration order. An empty input returns null.
            if (best.GetNotBefore() < it.GetNotBefore())
            {
                best = it;
                continue;
            }

        }
        return best;
    }
}
