/*
 * Binds the agent client to transport type T, so each exchange goes through ParseResponse with
 * this client's settings and size limit.
 */
using Rebex.Net;

internal class GenericSshAgentClient<T> : SshAgentClientBase where T : IAgentTransport
{
    public GenericSshAgentClient(ConnectionInfo connectionInfo, int sizeLimit = 200)
        : base(connectionInfo, sizeLimit)
    {
    }

    internal override AgentResponse ReadResponse(ByteSegment<byte> request)
    {
        return SshAgentClientBase.ParseResponse<T>(request, Settings, MessageSizeLimit);
    }
}
