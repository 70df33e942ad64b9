/// <summary>
/// Counts records read and written, each direction on its own 64-bit counter, checked against one
/// MaxRecordLimit. Each Next call throws Tls13Exception at ulong.MaxValue; otherwise it increments
/// and, from the limit on, passes a HandshakeRoles value to Completion.awo. CompletionTask exposes
/// Completion.oyw. ForReadSide and ForWriteSide mark this counter KeyUpdatePending and wrap it in a
/// CompositeRecordCounter, which pairs it with a fresh counter for the other direction. Dispose
/// calls Completion.awr unless a key update is pending. NullRecordCounter counts nothing.
/// </summary>
internal class RecordCounter : ReadCounter, IRecordCounter, IRecordCounterSplit, IRecordCounterCopy, System.IDisposable
{
    private ulong readRecordCount;
    private ulong writeRecordCount;
    private CompletionSource<HandshakeRoles> completion;
    private bool keyUpdatePending;
    private ulong maxRecordLimit;

    /// <summary>
    /// One shared NullRecordCounter instance, created by the static field initializer further down.
    /// </summary>
    public static RecordCounter Null
    {
        get
        {
            return nullInstance;
        }
    }

    /// <summary>
    /// The limit defaults to ulong.MaxValue, so it is reached only when the count itself reaches
    /// that value, one call before the overflow check throws.
    /// </summary>
    public RecordCounter(): this(0ul, 0ul, 18446744073709551615ul)
    {
    }

    public RecordCounter(ulong maxLimit): this(0ul, 0ul, maxLimit)
    {
    }

    private RecordCounter(ulong readCount, ulong writeCount, ulong maxLimit)
    {
        readRecordCount = readCount;
        Completion = new CompletionSource<HandshakeRoles>();
        KeyUpdatePending = false;
        writeRecordCount = writeCount;
        MaxRecordLimit = maxLimit;
    }

    public virtual ulong ReadRecordCount
    {
        get
        {
            return readRecordCount;
        }
    }

    public virtual ulong WriteRecordCount
    {
        get
        {
            return writeRecordCount;
        }
    }

    protected CompletionSource<HandshakeRoles> Completion
    {
        get
        {
            return completion;
        }
        private set
        {
            completion = value;
        }
    }

    /// <summary>
    /// Set by ForReadSide and ForWriteSide; while it is true, Dispose returns at once without
    /// touching Completion, until ClearKeyUpdatePending resets it.
    /// </summary>
    protected bool KeyUpdatePending
    {
        get
        {
            return keyUpdatePending;
        }
        private set
        {
            keyUpdatePending = value;
        }
    }

    public void ClearKeyUpdatePending()
    {
        KeyUpdatePending = false;
    }

    /// <summary>
    /// ReadCounter and IRecordCounter read and advance the read count, while IRecordCounterCopy and
    /// IRecordCounterSplit map to the write count.
    /// </summary>
    ulong ReadCounter.Value => ReadRecordCount;

    void ReadCounter.Increment() => NextReadRecordNumber();

    ulong IRecordCounter.xym => ReadRecordCount;

    ulong IRecordCounterCopy.Value => WriteRecordCount;

    ulong IRecordCounterCopy.xyn => WriteRecordCount;

    void IRecordCounterSplit.Increment() => NextWriteRecordNumber();

    public virtual ulong NextReadRecordNumber()
    {
        // The count is checked before incrementing, so ulong.MaxValue can be reached but not
        // passed.
        while (readRecordCount == 18446744073709551615ul)
        {
            throw new Rebex.Net.Tls13.Tls13Exception("TLS 1.3 Record counter overflow.");
        }
        readRecordCount++;
        // With a fresh counter and MaxRecordLimit 3, calls return 1, 2, 3; because the test is >=
        // rather than ==, the third call and every later one pass ReadLimitReached to
        // Completion.awo.
        if (readRecordCount >= MaxRecordLimit) Completion.awo(HandshakeRoles.ReadLimitReached);
        return readRecordCount;
    }

    public virtual ulong NextWriteRecordNumber()
    {
        while (writeRecordCount == 18446744073709551615ul)
        {
            throw new Rebex.Net.Tls13.Tls13Exception("TLS 1.3 Record counter overflow.");
        }
        writeRecordCount++;
        // The write side reports through the same Completion, passing HandshakeRoles.Default2
        // instead of ReadLimitReached.
        if (writeRecordCount >= MaxRecordLimit) Completion.awo(HandshakeRoles.Default2);
        return writeRecordCount;
    }

    public virtual ulong MaxRecordLimit
    {
        get
        {
            return maxRecordLimit;
        }
        private set
        {
            maxRecordLimit = value;
        }
    }

    public virtual System.Threading.Tasks.Task<HandshakeRoles> CompletionTask
    {
        get
        {
            return Completion.oyw;
        }
    }

    public override string ToString()
    {
        return StringFormatter.xhi("ReadRecordsCount: {0}, WriteRecordsCount: {1}, MaxRecordLimitBeforeKeyUpdate: {2}", ReadRecordCount, WriteRecordCount, MaxRecordLimit);
    }

    public RecordCounter WithCounters(System.Nullable<ulong> readCount = default(System.Nullable<ulong>), System.Nullable<ulong> writeCount = default(System.Nullable<ulong>), System.Nullable<ulong> maxLimit = default(System.Nullable<ulong>))
    {
        // A null argument keeps this counter's value: WithCounters(writeCount: 5) keeps the read
        // count and limit and sets the write count to 5. The new instance gets its own Completion
        // with KeyUpdatePending false, so neither of these carries over.
        return new RecordCounter(readCount != default(System.Nullable<ulong>) ? readCount.GetValueOrDefault() : readRecordCount, writeCount != default(System.Nullable<ulong>) ? writeCount.GetValueOrDefault() : writeRecordCount, maxLimit != default(System.Nullable<ulong>) ? maxLimit.GetValueOrDefault() : MaxRecordLimit);
    }

    public virtual RecordCounter ForReadSide()
    {
        // After this, disposing this counter directly does nothing; the composite's Dispose clears
        // the flag and then disposes it.
        KeyUpdatePending = true;
        return new RecordCounter.CompositeRecordCounter(this, null);
    }

    public virtual RecordCounter ForWriteSide()
    {
        KeyUpdatePending = true;
        return new RecordCounter.CompositeRecordCounter(null, this);
    }

    public virtual RecordCounter Clone()
    {
        // Copies both counts and the limit, but not completion state or KeyUpdatePending.
        return WithCounters();
    }

    public void Dispose()
    {
        Dispose(true);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (KeyUpdatePending)
            return;

        // awr is skipped when oyw has already completed, for example after the limit was reported
        // through awo.
        if (Completion.oyw.IsCompleted == false)
        {
            Completion.awr();
        }
    }

    private static readonly RecordCounter nullInstance = new RecordCounter.NullRecordCounter();

    /// <summary>
    /// Routes reads to readCounter and writes to writeCounter, and reports through its own
    /// compositeCompletion instead of either inner Completion.
    /// </summary>
    private sealed class CompositeRecordCounter : RecordCounter
    {
        private readonly RecordCounter readCounter;
        private readonly RecordCounter writeCounter;
        private readonly CompletionSource<HandshakeRoles> compositeCompletion;

        public CompositeRecordCounter(RecordCounter readSide = null, RecordCounter writeSide = null)
        {
            // The missing side is a fresh counter starting at zero with the other side's limit.
            // For example, ForReadSide on a counter with read count 10 and limit 100 gives read
            // count 10 and write count 0, both limited at 100. At least one argument must be
            // non-null.
            readCounter = readSide ?? new RecordCounter(writeSide.MaxRecordLimit);
            writeCounter = writeSide ?? new RecordCounter(readSide.MaxRecordLimit);
            compositeCompletion = new CompletionSource<HandshakeRoles>();
        }

        public override ulong ReadRecordCount
        {
            get
            {
                return readCounter.ReadRecordCount;
            }
        }

        public override ulong WriteRecordCount
        {
            get
            {
                return writeCounter.WriteRecordCount;
            }
        }

        public override ulong NextReadRecordNumber()
        {
            // Sampling IsCompleted before the call means compositeCompletion is signalled only on
            // the call that first completes the inner task, not again on later calls past the
            // limit.
            bool completed = readCounter.CompletionTask.IsCompleted;
            ulong result = readCounter.NextReadRecordNumber();
            if (readCounter.CompletionTask.IsCompleted && completed == false) compositeCompletion.awo(HandshakeRoles.ReadLimitReached);
            return result;
        }

        public override ulong NextWriteRecordNumber()
        {
            bool completed = writeCounter.CompletionTask.IsCompleted;
            ulong result = writeCounter.NextWriteRecordNumber();
            if (writeCounter.CompletionTask.IsCompleted && completed == false) compositeCompletion.awo(HandshakeRoles.ReadLimitReached);
            return result;
        }

        public override ulong MaxRecordLimit
        {
            get
            {
                // Reports the read side's limit only; when built by ForReadSide or ForWriteSide,
                // both sides share the same limit.
                return readCounter.MaxRecordLimit;
            }
        }

        public override RecordCounter Clone()
        {
            // Clones each inner counter separately, so the copy has fresh completion sources and
            // no pending flag on either side.
            return new RecordCounter.CompositeRecordCounter(readCounter.Clone(), writeCounter.Clone());
        }

        public override System.Threading.Tasks.Task<HandshakeRoles> CompletionTask
        {
            get
            {
                return compositeCompletion.oyw;
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Returns early only if ForReadSide or ForWriteSide was later called on this composite
            // itself.
            if (KeyUpdatePending)
                return;
            base.Dispose(disposing);
            if (compositeCompletion.oyw.IsCompleted == false)
            {
                compositeCompletion.awr();
            }
            // ClearKeyUpdatePending has to come first: ForReadSide or ForWriteSide set the flag on
            // the wrapped counter, and its Dispose would otherwise return without calling awr.
            writeCounter.ClearKeyUpdatePending();
            writeCounter.Dispose();
            readCounter.ClearKeyUpdatePending();
            readCounter.Dispose();
        }
    }

    /// <summary>
    /// Reports zero for every count and for the limit, never advances, hands back itself from
    /// ForReadSide and ForWriteSide, and ignores Dispose.
    /// </summary>
    private sealed class NullRecordCounter : RecordCounter
    {
        public override ulong ReadRecordCount
        {
            get { return 0ul; }
        }

        public override ulong WriteRecordCount
        {
            get { return 0ul; }
        }

        public override ulong NextReadRecordNumber()
        {
            return 0ul;
        }

        public override ulong NextWriteRecordNumber()
        {
            return 0ul;
        }

        public override ulong MaxRecordLimit
        {
            get { return 0ul; }
        }

        public override System.Threading.Tasks.Task<HandshakeRoles> CompletionTask
        {
            get
            {
                // Always the task from CompletedTasks.rqa with HandshakeRoles.Completed,
                // regardless of calls made on this counter.
                return CompletedTasks.rqa(HandshakeRoles.Completed);
            }
        }

        public override string ToString()
        {
            return "NullRecordCounter";
        }

        public override RecordCounter ForReadSide()
        {
            return this;
        }

        public override RecordCounter ForWriteSide()
        {
            return this;
        }

        public override RecordCounter Clone()
        {
            // A clone is a plain RecordCounter with the default limit, so a clone of this counter
            // does count records.
            return new RecordCounter();
        }

        protected override void Dispose(bool disposing)
        {
        }
    }
}
