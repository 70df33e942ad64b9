/*
 * Bundles what one numbered context needs: a callback that supplies a data-flow completion task, a
 * factory that turns a data request into a context, TLS 1.3 settings, a logger and an error
 * sender. Each value is set once in the constructor and is read-only afterwards.
 */
using System;
using System.Threading.Tasks;

internal class ChannelBroker
{
    public int ContextId
    {
        get; private set;
    }

    public IScopedLogger Log
    {
        get; private set;
    }

    public Func<Task> DataFlowCompletedTaskFunc
    {
        get; private set;
    }

    public Func<IDataRequest, IContext> NetworkContextFactory
    {
        get; private set;
    }

    public Tls13Configuration ChannelSettings
    {
        get; private set;
    }

    public Func<Tls13Error, IContext, Task> MessageSender
    {
        get; private set;
    }
    /// <summary>
    /// Every argument except messageSender must be non-null. A null messageSender is replaced by a
    /// lambda that ignores its error and context and returns an already completed task, so callers
    /// can await MessageSender without checking it for null.
    /// </summary>
    public ChannelBroker(int contextId, Func<Task> getDataFlowCompletedTaskFunc, Func<IDataRequest, IContext> networkContextFactory, Func<Tls13Error, IContext, Task> messageSender, Tls13Configuration channelSettings, IScopedLogger log)
    {
        if(getDataFlowCompletedTaskFunc == null)
            throw new ArgumentNullException(nameof(getDataFlowCompletedTaskFunc));
        
        if(networkContextFactory == null)
            throw new ArgumentNullException(nameof(networkContextFactory));
        
        if(channelSettings == null)
            throw new ArgumentNullException(nameof(channelSettings));
        
        if(log == null)
            throw new ArgumentNullException(nameof(log));
        
        this.ContextId = contextId;
        this.DataFlowCompletedTaskFunc = getDataFlowCompletedTaskFunc;
        this.NetworkContextFactory = networkContextFactory;
        this.ChannelSettings = channelSettings;
        this.Log = log;
        this.MessageSender = messageSender ?? ((error, context) => Task.CompletedTask);
    }
}
