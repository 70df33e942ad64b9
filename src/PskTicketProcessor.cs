/*
 * Does the cryptographic work behind tickets. CreateSessionTicket derives a resumption PSK from
 * the connection's application secret and the ticket nonce, then wraps everything in a
 * SessionTicket that reads time from the injected clock function. CreatePskTickets derives, for
 * each ticket candidate, an early-data key schedule keyed by that ticket's PSK over the
 * ClientHello, and pairs them as PskTicketWithKeySchedule. Dispose only sets a flag that makes
 * both public methods throw afterward.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rebex.Net.Tls13.CryptoServices.Extensions;
using Rebex.Security.Cryptography;

internal class PskTicketProcessor
    : ClockSource, IDisposable
{
    public PskTicketProcessor(
          HashServiceProvider hashServiceProvider
        , IKeyScheduleService keyScheduleService
        , Func<DateTime> getDateTimeFunc
    )
    {
        if (hashServiceProvider == null)
            throw new ArgumentNullException(nameof(hashServiceProvider));
        if (keyScheduleService == null)
            throw new ArgumentNullException(nameof(keyScheduleService));
        if (getDateTimeFunc == null)
            throw new ArgumentNullException(nameof(getDateTimeFunc));

        _hashServiceProvider = hashServiceProvider;
        _keyScheduleService = keyScheduleService;
        _getDateTimeFunc = getDateTimeFunc;
        _isDisposed = false;
    }

    public SessionTicket CreateSessionTicket(
          NewSessionTicket newSessionTicket
        , TrafficKeyStateBase keySchedule
        , ResumableSession originalSessionData
    )
    {
        ThrowIfDisposed();

        if (newSessionTicket == null)
            throw new ArgumentNullException(nameof(newSessionTicket));
        if (keySchedule == null)
            throw new ArgumentNullException(nameof(keySchedule));
        if (originalSessionData == null)
            throw new ArgumentNullException(nameof(originalSessionData));

        // ExpandLabel takes the application secret, the resumption label and the ticket nonce as
        // context, and its output length is the hash size, e.g. 32 bytes for SHA-256. Different
        // nonces therefore give different PSKs from one secret.
        Secret resumptionMasterSecret = KeySchedule2.ExpandLabel(
              (Secret) keySchedule.KeyScheduleSecrets.ApplicationSecret
            , Tls13Labels.ResumptionLabel
            , new LabelContext(newSessionTicket.Nonce)
            , (int) keySchedule.HashingAlgorithmId.GetHashSizeInBytes()
            , keySchedule.HashingAlgorithmId
        );
        // PreSharedKey3 rejects an empty value, so an empty derived secret throws here.
        PreSharedKey3 pskFromNewSessionTicket = new PreSharedKey3(resumptionMasterSecret.Value);

        return new SessionTicket(
              newSessionTicket
            , originalSessionData
            , pskFromNewSessionTicket
            , _getDateTimeFunc
        );
    }

    public OneOrMany<PskTicketWithKeySchedule> CreatePskTickets(OneOrMany<SessionTicket> ticketCandidates, ByteSegment<byte> clientHello, RecordCounter recordCounter)
    {
        ThrowIfDisposed();

        // A single candidate skips the LINQ projection; both paths give one result per candidate,
        // in input order.
        if (ticketCandidates.IsSingle)
            return (OneOrMany<PskTicketWithKeySchedule>) CreatePskTicket(clientHello, recordCounter, ticketCandidates.SingleItem);

        return (OneOrMany<PskTicketWithKeySchedule>) ((IEnumerable<SessionTicket>) ticketCandidates)
            .Select(ticketCandidate => CreatePskTicket(clientHello, recordCounter, ticketCandidate))
            .ToArray();
    }

    private PskTicketWithKeySchedule CreatePskTicket(ByteSegment<byte> clientHello, RecordCounter recordCounter, SessionTicket ticketCandidate)
    {
        HashingAlgorithmId hashingAlgorithmId = ticketCandidate.SessionData.HashingAlgorithmId;
        TrafficKeyStateBase earlySecret;

        // Each candidate hashes the ClientHello with the algorithm of its own session, using a
        // hash service that is disposed once the derivation returns.
        using (HashService hashService = _hashServiceProvider.CreateHashService(hashingAlgorithmId))
        {
            hashService.AppendData(clientHello);
            // The HkdfSalt cast runs PreSharedKey3's implicit operator, which checks IsValid
            // first. Each candidate receives a Clone() result rather than the caller's counter
            // instance.
            earlySecret = _keyScheduleService.DeriveEarlyDataSecrets(
                  EndPointRole.Server
                , (HkdfSalt) ticketCandidate.Psk
                , hashService
                , recordCounter.Clone()
            );
        }

        return new PskTicketWithKeySchedule(ticketCandidate, earlySecret);
    }
    #region Instance field declarations

    private readonly HashServiceProvider _hashServiceProvider;
    private readonly IKeyScheduleService _keyScheduleService;
    private readonly Func<DateTime> _getDateTimeFunc;
    private bool _isDisposed;

    #endregion
    #region IDisposable members

    public void Dispose()
    {
        _isDisposed = true;
    }

    #endregion

    #region Private methods

    private void ThrowIfDisposed()
    {
        if (_isDisposed)
            ExceptionHelper2.ThrowDisposed(GetType());
    }
    #endregion
}
