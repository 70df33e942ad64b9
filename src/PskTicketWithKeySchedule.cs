/*
 * Pairs a session ticket with the early-data key schedule derived for it and exposes the session's
 * hash algorithm. The constructor accepts only schedules whose ScheduleType is EarlyData.
 * ReleaseKeySchedule lets the owner dispose that schedule.
 */
using System;
using Rebex.Security.Cryptography;

internal sealed class PskTicketWithKeySchedule
{
    public PskTicketWithKeySchedule(SessionTicket sessionTicket, TrafficKeyStateBase keyScheduleResult)
    {
        if (sessionTicket == null)
            throw new ArgumentNullException(nameof(sessionTicket));
        if (keyScheduleResult == null)
            throw new ArgumentNullException(nameof(keyScheduleResult));
        // Rejecting other schedule types makes KeySchedule an early-data schedule in every
        // instance.
        if (keyScheduleResult.ScheduleType != Rebex.Net.Tls13.CryptoServices.KeySchedule.KeyScheduleType.EarlyData)
            throw new ArgumentException(nameof(keyScheduleResult));

        this.SessionTicket = sessionTicket;
        this.KeySchedule = keyScheduleResult;
    }

    #region Instance properties/indexers

    /// <summary>
    /// Gets the PSK session ticket.
    /// </summary>
    public SessionTicket SessionTicket { get; private set; }

    /// <summary>
    /// Gets the hash algorithm identifier of the session the ticket belongs to.
    /// </summary>
    public HashingAlgorithmId RequiredHashAlgorithmId
    {
        get { return this.SessionTicket.SessionData.HashingAlgorithmId; }
    }

    /// <summary>
    /// Gets the early data key schedule.
    /// </summary>
    public TrafficKeyStateBase KeySchedule { get; private set; }

    #endregion

    #region Instance methods

    public void ReleaseKeySchedule()
    {
        // Disposes the object GetSelf() returns; the KeySchedule property is not cleared
        // afterward.
        KeySchedule.GetSelf().Dispose();
    }

    public override string ToString()
    {
        return StringFormatter.Format("PskTicketWithKeySchedule: RequiredHashAlgorithmId: {0}, SessionTicket: {1}", RequiredHashAlgorithmId, SessionTicket);
    }

    #endregion
}
