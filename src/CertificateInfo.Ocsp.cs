public partial class CertificateInfo
{
	private Optional<OcspResponse> _ocspResponse;

	/// <summary>
	/// The OCSP response stapled to this certificate by the peer, if any.
	/// </summary>
	internal Optional<OcspResponse> OcspResponse
	{
		get { return _ocspResponse; }
		set { _ocspResponse = value; }
	}

	internal OcspResponse epf
	{
		get { return _ocspResponse.HasValue ? _ocspResponse.Value : null; }
		set { _ocspResponse = value == null ? Optional<OcspResponse>.None : (Optional<OcspResponse>)value; }
	}
}
