/// <summary>
/// Caches certificates read from certificate stores, keyed by a store name and location pair, and
/// holds certificates added by callers under their friendly names. GetCertificates opens a
/// CertificateSource the first time a pair is requested, reads its bags once and returns that same
/// array on later calls. Dispose releases the opened sources and the cached bags, except any bag
/// whose friendly name is a key in the subject map, then empties all three maps.
/// </summary>
public class CertificateRegistry : System.IDisposable
{
    readonly System.Collections.Generic.Dictionary<StoreKey, CertificateSource> store = new();
    readonly System.Collections.Generic.Dictionary<StoreKey, CertificateInfo[]> pfx = new();
    readonly System.Collections.Generic.Dictionary<string, CertificateInfo> subject = new();

    public void Dispose()
    {
        // Iterate over the dictionaries to dispose of relevant resources/objects.
        foreach (var storeItem in this.store.Values)
        {
            storeItem.Dispose();
        }

        foreach (var pfxItem in this.pfx.Values)
        {
            foreach (var bag in pfxItem)
            {
                if (!this.subject.ContainsKey(bag.FriendlyName))
                {
                    bag.Dispose();
                }
            }
        }

        // Clear dictionaries to release references.
        this.store.Clear();
        this.pfx.Clear();
        this.subject.Clear();
    }

    public CertificateInfo[] GetCertificates(ScheduleState name, Rebex.Security.Certificates.CertificateStoreLocation storeLocation)
    {
        CertificateInfo[] result;

        StoreKey key = new(name, storeLocation);

        if (!this.pfx.TryGetValue(key, out result))
        {
            CertificateSource source;
            if (!this.store.TryGetValue(key, out source))
            {
                source = new CertificateSource(name, storeLocation);
                this.store.Add(key, source);
            }

            result = source.Bags(AccessFlags.Default2);

            this.pfx.Add(key, result);
        }

        return result;
    }

    public void AddCertificate(CertificateInfo cert)
    {
        this.subject[cert.FriendlyName] = cert;
    }

    private class StoreKey
    {
        private readonly ScheduleState name;
        private readonly Rebex.Security.Certificates.CertificateStoreLocation location;

        public StoreKey(ScheduleState name, Rebex.Security.Certificates.CertificateStoreLocation location)
        {
            this.name = name;
            this.location = location;
        }

        public override int GetHashCode()
        {
            return (int)this.name ^ (int)this.location;
        }

        public override bool Equals(object? obj)
        {
            StoreKey? other = obj as StoreKey;

            if (other is null)
            {
                return false;
            }

            return this.name == other.name && this.location == other.location;
        }
    }
}
