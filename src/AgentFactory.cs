/*
 * Gives the program one shared client per SSH agent back end: OpenSSH, Pageant and legacy Pageant.
 * Each back end is a nested subclass that builds a GenericSshAgentClient with a transport type and
 * a ConnectionInfo. The static accessors first check platform support and throw
 * PlatformNotSupportedException, so a back end the platform lacks is never constructed. Otherwise
 * they return the subclass instance held in a Lazy. Callers then read identities through
 * GetIdentities, which forwards to that subclass's IdentityStore.
 */
using System;

internal abstract class AgentFactory
{
    private const string OpenSshNotSupportedMessage = "OpenSSH authentication agent is not supported on this platform.";

    private const string PageantNotSupportedMessage = "Pageant authentication agent is not supported on this platform.";

    private const string LegacyPageantNotSupportedMessage = "Legacy Pageant authentication agent is not supported on this platform.";

    /// <summary>
    /// Each Lazy builds its instance on the first Value read, using the nested type's public
    /// parameterless constructor. The default Lazy mode is thread safe, so concurrent first callers
    /// share one instance.
    /// </summary>
    private static readonly Lazy<OpenSshAgentFactory> _openSshAgent;

    private static readonly Lazy<PageantAgentFactory> _pageantAgent;

    private static readonly Lazy<LegacyPageantAgentFactory> _legacyPageantAgent;

    public abstract ConnectionInfo Transport
    {
        get;
    }

    internal abstract SshAgentClientBase IdentityStore
    {
        get;
    }

    /// <summary>
    /// Forwards to the client chosen by the subclass, so each call reaches the agent afresh rather
    /// than returning a stored result.
    /// </summary>
    internal OneOrMany<AgentIdentity> GetIdentities()
    {
        return IdentityStore.GetIdentities();
    }

    public static AgentFactory OpenSshAgent
    {
        get
        {
            // The support check runs before Value is read, so an unsupported platform throws
            // without ever creating the agent client.
            if (!IsOpenSshSupported)
            {
                throw new PlatformNotSupportedException(OpenSshNotSupportedMessage);
            }
            return _openSshAgent.Value;
        }
    }

    public static AgentFactory PageantAgent
    {
        get
        {
            if (!IsPageantSupported)
            {
                throw new PlatformNotSupportedException(PageantNotSupportedMessage);
            }
            return _pageantAgent.Value;
        }
    }

    public static AgentFactory LegacyPageantAgent
    {
        get
        {
            if (!IsLegacyPageantSupported)
            {
                throw new PlatformNotSupportedException(LegacyPageantNotSupportedMessage);
            }
            return _legacyPageantAgent.Value;
        }
    }

    /// <summary>
    /// Reported as supported on every platform, because OpenSshAgentFactory picks a transport that
    /// fits the platform itself.
    /// </summary>
    public static bool IsOpenSshSupported
    {
        get
        {
            return true;
        }
    }

    /// <summary>
    /// Both Pageant variants depend on ArgumentValidator.IsWindows, so their accessors throw on any
    /// other platform.
    /// </summary>
    public static bool IsPageantSupported
    {
        get
        {
            return ArgumentValidator.IsWindows;
        }
    }

    public static bool IsLegacyPageantSupported
    {
        get
        {
            return ArgumentValidator.IsWindows;
        }
    }

    protected AgentFactory()
    {
    }

    /// <summary>
    /// Only wraps the constructors here; no agent client exists until an accessor reads Value.
    /// </summary>
    static AgentFactory()
    {
        _openSshAgent = new Lazy<OpenSshAgentFactory>();
        _pageantAgent = new Lazy<PageantAgentFactory>();
        _legacyPageantAgent = new Lazy<LegacyPageantAgentFactory>();
    }

    internal sealed class OpenSshAgentFactory : AgentFactory
    {
        private readonly SshAgentClientBase _agentClient;

        public OpenSshAgentFactory()
        {
            SshAgentClientBase agentClient;
            // Off Windows the client uses UnixAgentTransport, and on Windows it uses
            // PageantConnection. Both cases pass ConnectionInfo.OpenSsh, so Transport reports
            // OpenSSH either way.
            if (!ArgumentValidator.IsWindows)
            {
                agentClient = new GenericSshAgentClient<UnixAgentTransport>(ConnectionInfo.OpenSsh, 200);
            }
            else
            {
                agentClient = new GenericSshAgentClient<PageantConnection>(ConnectionInfo.OpenSsh, 200);
            }
            _agentClient = agentClient;
        }

        public override ConnectionInfo Transport
        {
            get
            {
                return ConnectionInfo.OpenSsh;
            }
        }

        internal override SshAgentClientBase IdentityStore
        {
            get
            {
                return _agentClient;
            }
        }
    }

    internal sealed class PageantAgentFactory : AgentFactory
    {
        private readonly SshAgentClientBase _agentClient;

        public PageantAgentFactory()
        {
            _agentClient = new GenericSshAgentClient<PageantConnection>(ConnectionInfo.Pageant, 200);
        }

        public override ConnectionInfo Transport
        {
            get
            {
                return ConnectionInfo.Pageant;
            }
        }

        internal override SshAgentClientBase IdentityStore
        {
            get
            {
                return _agentClient;
            }
        }
    }

    internal sealed class LegacyPageantAgentFactory : AgentFactory
    {
        private readonly SshAgentClientBase _agentClient;

        public LegacyPageantAgentFactory()
        {
            // Uses PageantAgentTransport, unlike PageantAgentFactory, which uses
            // PageantConnection. The agent type and the ConnectionInfo differ between the two
            // Pageant variants.
            _agentClient = new GenericSshAgentClient<PageantAgentTransport>(ConnectionInfo.LegacyPageant, 200);
        }

        public override ConnectionInfo Transport
        {
            get
            {
                return ConnectionInfo.LegacyPageant;
            }
        }

        internal override SshAgentClientBase IdentityStore
        {
            get
            {
                return _agentClient;
            }
        }
    }
}
