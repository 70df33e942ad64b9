/*
 * Wraps a session service and keeps a list of its tickets so that the cache can be held near a
 * size limit. Creating, storing or fetching sessions schedules a background trim once the list
 * exceeds maxItems plus the tolerance. ScheduleTrim starts a trim only when _trimGate.wrc() does
 * not return false, and each trim calls wrd() when it exits. The trim drops expired or
 * replay-protected tickets from both the session map and the list, then takes tickets from the
 * front of the list until at most maxItems remain. Dispose cancels and waits for the trim before
 * clearing the list.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Rebex.Utils.Functional;

internal class BoundedItemCache : PskServiceDecorator {
    /// <summary>
    /// Allowed limit of cached entries.
    /// </summary>
    private readonly int _maxItems;
    /// <summary>
    /// Entry count reserve over the <see cref="_maxItems"/> value.
    /// </summary>
    private readonly int _maxItemsTolerance;
    /// <summary>
    /// Containing the cached tickets ordered by time.
    /// </summary>
    private readonly SynchronizedList<SessionTicket> _items;

    private Task _trimTask;
    private readonly AccessGate _trimGate;
    private readonly CancellationTokenSource _cancellation;
    private readonly int _trimThreshold;

    public BoundedItemCache(ISessionCache sessionCache, int maxItems, int maxItemsTolerance)
        : base(sessionCache) {
        if ((maxItems <= 0))
    {
            throw new ArgumentOutOfRangeException(nameof(maxItems));
        }

        if ((maxItemsTolerance < 0))
    {
            throw new ArgumentOutOfRangeException(nameof(maxItemsTolerance));
        }

        _maxItems = maxItems;
        _maxItemsTolerance = maxItemsTolerance;
        _items = new SynchronizedList<SessionTicket>();
        _trimGate = new AccessGate();
        _cancellation = new CancellationTokenSource();
        // Example: maxItems 100 and tolerance 20 give a threshold of 120, so the 121st listed
        // entry schedules a trim that cuts the list back to 100.
        _trimThreshold = (_maxItems + _maxItemsTolerance);
        _trimTask = CompletedTasks.ebw;
    }

    public SynchronizedList<SessionTicket> Items => _items;

    public override SessionTicket CreateSession(ResumableSession session, TrafficKeyStateBase trafficKeys) {
        return CreateSession(session, trafficKeys, KeyPolicy.Default2);
    }

    public override SessionTicket CreateSession(ResumableSession session, TrafficKeyStateBase trafficKeys, KeyPolicy policy) {
        var ticket = base.CreateSession(session, trafficKeys, policy);

        // Tickets are listed only when IsFlagClear reports true for the policy. Other tickets
        // still go to the base service but do not count toward the threshold.
        if (PskOptionsExtensions.IsFlagClear(policy)) {
            _items.Add(ticket);
        }

        if (_items.Count > _trimThreshold) {
            ScheduleTrim();
        }

        return ticket;
    }

    public override Optional<SessionTicket> RemoveSession(ByteSegment<byte> id) {
        var removed = base.RemoveSession(id);

        // Only a ticket the base actually removed is taken out of the list.
        if (removed.qfv) {
            _items.Remove(removed.jsp());
        }

        return removed;
    }

    public override void StoreSession(byte[] key, TlsSessionCache session) {
        base.StoreSession(key, session);

        // Here the threshold check runs before the add, so the count it sees excludes the ticket
        // being stored.
        if (_items.Count > _trimThreshold) {
            ScheduleTrim();
        }

        _items.Add(session.Ticket.jsp());
    }

    public override TlsSessionCache GetSession(byte[] key) {
        if (_items.Count > _trimThreshold) {
            ScheduleTrim();
        }

        return base.GetSession(key);
    }

    protected override void Dispose(bool disposing) {
        base.Dispose(disposing);
        // Cancelling before the wait lets a running trim stop at its next cancellation check
        // instead of finishing the whole pass.
        _cancellation.Cancel();
        FuncUtils.lcy(GetTrimTask).Wait();
        _items.Clear();
    }

    private void ScheduleTrim() {
        if (_trimGate.wrc() is false) return;
        _trimTask = CompletedTasks.rpv<Unit>(_trimCallback, this);
    }

    /// <summary>
    /// A static delegate, with the instance passed as state, lets TrimItems reach the cache's
    /// fields without a capturing lambda.
    /// </summary>
    private static readonly Func<object, Unit> _trimCallback = TrimItems;

    private static Unit TrimItems(object state) {
        var cache = (BoundedItemCache)state;
        try {
            var items = cache._items;
            var sessions = cache.Sessions;
            var cancellationToken = cache._cancellation.Token;
            cancellationToken.ThrowIfCancellationRequested();

            // First pass: tickets that are neither expired nor replay-protected are kept. The rest
            // are removed from the session map, keyed by a Guid built from Ticket.yvi.ots, and
            // from the list.
            foreach (var ticket in sessions.Values) {
                if (ticket.IsExpired is false && ticket.IsReplayProtected is false) {
                    continue;
                }

                sessions.TryRemove(new Guid(ticket.Ticket.yvi.ots), out _);
                items.Remove(ticket);
            }

            // Second pass: tickets are taken from the front of the list and removed from the
            // session map until the count is at most _maxItems.
            while (items.Count > cache._maxItems) {
                cancellationToken.ThrowIfCancellationRequested();
                var oldest = items.TakeFirst().jsp();
                sessions.TryRemove(new Guid(oldest.Ticket.yvi.ots), out _);
            }
        } catch (OperationCanceledException) {
        } catch (Exception) {
        } finally {
            // Cancellation and any other exception end the trim without being rethrown, and this
            // finally block calls wrd() on every exit path.
            cache._trimGate.wrd();
        }

        return Unit.fir;
    }

    private Task GetTrimTask() => _trimTask;
}
