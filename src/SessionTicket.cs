using System;

internal class SessionTicket
{
    [SensitiveData]
    private PreSharedKey3 _psk;
    private readonly Func<DateTime> _getCurrentUtcDateTimeFunc;
    [SensitiveData]
    private DateTime _creationDate;
    [SensitiveData]
    private DateTime _validUntil;
    private readonly AccessGate _accessGate;
    private string _id;
    private NewSessionTicket _ticket;
    private ResumableSession _sessionData;

    public SessionTicket(NewSessionTicket newSessionTicket, ResumableSession tlsOriginalSessionData, PreSharedKey3 psk, Func<DateTime> getCurrentUtcDateTimeFunc)
    {
        if (newSessionTicket == null)
            throw new ArgumentNullException(nameof(newSessionTicket));
        if (tlsOriginalSessionData == null)
            throw new ArgumentNullException(nameof(tlsOriginalSessionData));
        if (getCurrentUtcDateTimeFunc == null)
            throw new ArgumentNullException(nameof(getCurrentUtcDateTimeFunc));
        if (!psk.IsValid)
            throw new ArgumentException(nameof(psk));

        // The Id joins the original session ID string with the encoded ticket bytes.
        Id = tlsOriginalSessionData.SessionId + TlsSessionCache.EncodeIdentity(newSessionTicket.Ticket.ToArray());
        Ticket = newSessionTicket;
        _psk = psk;
        _getCurrentUtcDateTimeFunc = getCurrentUtcDateTimeFunc;
        SessionData = tlsOriginalSessionData;
        CreationDate = getCurrentUtcDateTimeFunc();

        DateTime ticketLifeMax = CreationDate.AddSeconds(newSessionTicket.Lifetime);
        DateTime validUntil = CreationDate.AddDays(7.0);
        // Expiry is the earlier of creation plus Lifetime and creation plus seven days. A 3600 s
        // lifetime expires after one hour, while 1,000,000 s (about 11.6 days) is capped at seven
        // days. A zero lifetime sets ValidUntil to CreationDate, and the strict comparison in
        // IsValid then fails.
        ValidUntil = ticketLifeMax < validUntil ? ticketLifeMax : validUntil;

        _accessGate = new AccessGate();
    }

    public string Id
    {
        get { return _id; }
        private set { _id = value; }
    }

    public NewSessionTicket Ticket
    {
        get { return _ticket; }
        private set { _ticket = value; }
    }

    public ResumableSession SessionData
    {
        get { return _sessionData; }
        private set { _sessionData = value; }
    }

    public StorePair SecurityParameters => SessionData.CertificatePair;

    public PreSharedKey3 Psk => _psk;

    public DateTime CreationDate
    {
        get { return _creationDate; }
        private set { _creationDate = value; }
    }

    public DateTime ValidUntil
    {
        get { return _validUntil; }
        private set { _validUntil = value; }
    }

    public TimeSpan Age => _getCurrentUtcDateTimeFunc() - _creationDate;

    /// <summary>
    /// Age in milliseconds plus AgeAdd, reduced modulo 2^32. An age of 5000 ms with AgeAdd
    /// 4294967000 gives 4294972000 mod 4294967296 = 4704.
    /// </summary>
    public uint ObfuscatedAge => (uint)((ulong)((long)Age.TotalMilliseconds + (long)Ticket.AgeAdd) % 4294967296ul);

    public bool IsValid => _validUntil > _getCurrentUtcDateTimeFunc();

    public bool IsExpired => !IsValid;

    public bool IsReplayProtected => _accessGate.IsClosed;

    /// <summary>
    /// Returns the result of the gate's TryClose; IsReplayProtected reads the same gate.
    /// </summary>
    public bool MarkUsed()
    {
        return _accessGate.TryClose();
    }

    public override string ToString()
    {
        return StringFormatter.Format("Id: {0}, CreationDate: {1}, ValidTo: {2}", Id, CreationDate, ValidUntil);
    }
}
