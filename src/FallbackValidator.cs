/// <summary>
/// The validator of an inbound tunnel that asks for client certificates: any certificate the client
/// presents is accepted, and the tunnel's own rules decide afterwards.
/// </summary>
internal static class FallbackValidator
{
	public static readonly CertificateRules Instance = CertificateRules.AcceptPolicyInstance;
}
