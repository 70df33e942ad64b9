/*
 * Groups the per-connection handshake data in one mutable object with public fields and no
 * behavior of its own, so nothing here checks that the fields agree with each other or are set
 * before use.
 */
using System.Collections.Generic;
using Rebex.Net.Tls13.CryptoServices;

class HandshakeContext2
{
    public Optional<TrafficKeyStateBase> Keys;

    public List<MessageRef> KeyEntries;

    /// <summary>
    /// Holds at most one TrafficKeyStateBase per KeyScheduleType, since dictionary keys are unique.
    /// </summary>
    public IDictionary<Rebex.Net.Tls13.CryptoServices.KeySchedule.KeyScheduleType, TrafficKeyStateBase> KeySchedules;

    public SynchronizedList<PskTicketWithKeySchedule> Transcript;

    public Optional<SessionTicket> Certificates;

    public Optional<CertificateChain> ReadCipher;

    public Optional<CertificateChain> WriteCipher;

    public bool IsClient;

    public ResumableSession Parameters;

    public ClientHelloMessage Suite;

    public Optional<ClientHelloMessage2> Inbound;

    public Optional<ClientHelloMessage2> Outbound;

    public Optional<ServerHelloMessage2> ReadChecksums;

    public Optional<ServerHelloMessage2> WriteChecksums;

    public int Sequence;

    public IScopedLogger Log;

    public Stack<Certificate2> StateStack;

    public int? PendingLevel;
}
