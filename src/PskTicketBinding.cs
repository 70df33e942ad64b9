/*
 * Groups one PSK ticket with its binder value, the index of its client identity and a
 * PskKeyExchangeModesExtension exposed as KeySchedule. All of them are fixed at construction.
 */
using System;

internal class PskTicketBinding
{
    [SensitiveData]
    private OpaqueValue _binder;
    [SensitiveData]
    private PskKeyExchangeModesExtension _keySchedule;
    private SessionTicket _sessionTicket;
    private int _clientIdentityIndex;

    public PskTicketBinding(SessionTicket pskSessionTicket, OpaqueValue binderValue, int clientIdentityIndex, PskKeyExchangeModesExtension keySchedule)
    {
        if (pskSessionTicket == null)
            throw new ArgumentNullException(nameof(pskSessionTicket));
        // The binder must carry a value and the index must be zero or greater; keySchedule is
        // stored without a check.
        if (!binderValue.HasValue)
            throw new ArgumentException(nameof(binderValue));
        if (clientIdentityIndex < 0)
            throw new ArgumentOutOfRangeException(nameof(clientIdentityIndex));

        SessionTicket = pskSessionTicket;
        ClientIdentityIndex = clientIdentityIndex;
        _keySchedule = keySchedule;
        _binder = binderValue;
    }

    public SessionTicket SessionTicket
    {
        get { return _sessionTicket; }
        private set { _sessionTicket = value; }
    }

    public int ClientIdentityIndex
    {
        get { return _clientIdentityIndex; }
        private set { _clientIdentityIndex = value; }
    }

    public PskKeyExchangeModesExtension KeySchedule => _keySchedule;

    public OpaqueValue Binder => _binder;
}
