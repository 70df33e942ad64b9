/// <summary>
/// Turns the outgoing messages of each handshake step into writes on a channel. CreateSender
/// returns a function that takes a NextState and a SenderState carried between calls, created on
/// the first call. It writes each non-pseudo message's payload as a Handshake record and puts one
/// ChangeCipherSpec record before the first write that follows an earlier record. If NextState's
/// keys differ from the previous call's, they go with the last message when that message is
/// written, or to CloseAsync otherwise. Each call clears PendingTasks first, so the caller must
/// observe the collected tasks before the next call.
/// </summary>
internal static class RecordSender
{
    /// <summary>
    /// Tracks what has been sent to the channel.
    /// Note. This class/type is not thread-safe.
    /// </summary>
    public class SenderState
    {
        /// <summary>
        /// Keys seen on the previous call; they are compared with the new keys to detect a key
        /// change.
        /// </summary>
        private Optional<TrafficKeyStateBase> pendingSegment;
        private bool hasSentRecord;
        private bool isComplete;
        private System.Collections.Generic.List<System.Threading.Tasks.Task> pendingTasks;

        /// <summary>
        /// Initializes a new instance of the <see cref="SenderState"/> class.
        /// </summary>
        public SenderState()
        {
            PendingSegment = Optional<TrafficKeyStateBase>.None;
            HasSentRecord = false;
            IsComplete = false;
            PendingTasks = new(8);
        }

        #region properties

        public Optional<TrafficKeyStateBase> PendingSegment { get => pendingSegment; set => pendingSegment = value; }

        public bool HasSentRecord { get => hasSentRecord; set => hasSentRecord = value; }

        public bool IsComplete { get => isComplete; set => isComplete = value; }

        /// <summary>
        /// This is true only after the first record and before the ChangeCipherSpec, so that record
        /// is sent once. Example: a first call writes one message with no ChangeCipherSpec; the
        /// next write is preceded by it.
        /// </summary>
        public bool IsReadyToSend()
        {
            return !IsComplete && HasSentRecord;
        }

        public System.Collections.Generic.List<System.Threading.Tasks.Task> PendingTasks { get => pendingTasks; set => pendingTasks = value; }

        #endregion
    }

    public static System.Func<NextState, SenderState, OutputBatch<SenderState, Tls13Result<NextState>>> CreateSender(IChannel2 dataFlowChannel)
    {
        if (dataFlowChannel is null)
            throw new System.ArgumentNullException(nameof(dataFlowChannel));

        return (next, state) =>
        {
            state ??= new();

            // Tasks from the previous call are dropped here.
            state.PendingTasks.Clear();
            var actions = next.Messages;
            var count = actions.Count;
            var allowSkipChangeCipherSpec = KeysChanged(next.Keys, state.PendingSegment);

            for (int i = 0; i < count; i++)
            {
                var act = actions[i];
                if (!act.Message.IsPseudoMessage)
                {
                    var conn = act.Keys;
                    act.Complete();
                    var comp = act.Message;
                    var data = comp.RawPayload;

                    var isLast = IsLast(count, i);
                    // Only the last message in the list may carry new keys. With count 3 that is
                    // index 2, and only if the keys changed.
                    var keys = isLast && allowSkipChangeCipherSpec ? next.Keys : Optional<TrafficKeyStateBase>.None;

                    trySendChangeCipherStateAsync(dataFlowChannel, state);

                    var dataSendTask = dataFlowChannel.WriteAsync(
                        new(data, ContentType.Handshake, act, !state.HasSentRecord),
                        conn,
                        keys);
                    state.PendingTasks.Add(dataSendTask);
                    state.HasSentRecord = true;

                    // Clearing this keeps CloseAsync from also receiving the keys once the last
                    // message has carried them.
                    if (isLast)
                        allowSkipChangeCipherSpec = false;
                }
            }

            if (allowSkipChangeCipherSpec)
            {
                var changeCipherReceiveTask = dataFlowChannel.CloseAsync(next.Keys);
                state.PendingTasks.Add(changeCipherReceiveTask);
            }

            // Stored on every call, changed or not, for the next comparison.
            state.PendingSegment = next.Keys;

            return DeferredExtensions.CreatePair(state, OutcomeExtensions.CastValue(next));
        };
    }

    /// <summary>
    /// Sends the ChangeCipherSpec message once a record has been sent and it was not sent yet.
    /// </summary>
    /// <param name="dataFlowChannel">The channel to send ChangeCipherSpec message to.</param>
    /// <param name="state">The pending state.</param>
    private static void trySendChangeCipherStateAsync(IChannel2 dataFlowChannel, SenderState state)
    {
        if (!state.IsReadyToSend())
        {
            return;
        }

        var sendTask = dataFlowChannel.WriteAsync(
            new(Rebex.Net.Tls13.Compatibility.ChangeCipherSpec.ChangeCipherSpec.Instance.RawData, ContentType.ChangeCipherSpec),
            Optional<TrafficKeyStateBase>.None,
            Optional<TrafficKeyStateBase>.None);

        state.IsComplete = true;
        state.PendingTasks.Add(sendTask);
    }

    private static bool KeysChanged(
        Optional<TrafficKeyStateBase> keys,
        Optional<TrafficKeyStateBase> previousKeys)
    {
        return !keys.Matches(previousKeys);
    }

    private static bool IsLast(int count, int index)
    {
        return index == (count - 1);
    }
}
