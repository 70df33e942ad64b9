using System;

/// <summary>
/// Provides helpers for outgoing send requests.
/// </summary>
internal static class SendDataRequestExtensions
{
    /// <summary>
    /// Gets record layer version used for the outgoing record.
    /// </summary>
    /// <param name="sendDataRequest">Outgoing request.</param>
    /// <param name="channelSettings">Custom channel settings.</param>
    /// <returns>Record layer version.</returns>
    public static ProtocolVersion3 ToSendDataRequest(this SendOperation sendDataRequest, Tls13Configuration channelSettings)
    {
        // Only the request is null-checked; channelSettings is read without a check.
        if (sendDataRequest == null)
        {
            throw new ArgumentNullException(nameof(sendDataRequest));
        }

        // A client's ClientHello is sent with a TLS 1.0 record version and every other record with
        // TLS 1.2, so the real version is never put in the record layer.
        if (sendDataRequest.Info.IsClientHello && channelSettings.EndPointRole == EndPointRole.Client)
        {
            return ProtocolVersion3.Tls10;
        }

        return ProtocolVersion3.Tls12;
    }
}
