/*
 * Represents an ASN.1 sequence of version, policy, message imprint, serial number and signing
 * time, followed by optional accuracy, ordering, nonce, signer and extensions. One constructor
 * builds the object from values so that Encode can write it. The other constructor creates the
 * required nodes empty and lets Asn1Encoder.Decode fill them through CreateNode. An optional node
 * exists only when it was passed in or found in the input, and Save writes only the non-null ones.
 */
using System;
using System.Collections.Generic;
using Rebex.Security.Cryptography.Asn1;

internal class TimeStampInfo : IAsn1Node
{
    private Asn1Value m_version;

    private Asn1Codec m_policy;

    private MessageImprint m_messageImprint;

    private Asn1Value m_serialNumber;

    private GeneralizedTimeValue m_signingTime;

    private Asn1Sequence m_accuracy;

    private Asn1Boolean m_ordering;

    private Asn1Value m_nonce;

    private CertificateInfo2 m_signer;

    private ExtensionSet m_extensions;

    public int Version => m_version.ToInt32();

    public ObjectIdentifier Policy => m_policy.Value;

    public MessageImprint MessageImprint => m_messageImprint;

    /// <summary>
    /// Returns a copy, so callers cannot change the stored serial number.
    /// </summary>
    public byte[] GetSerialNumber() => (byte[])m_serialNumber.Data.Clone();

    /// <summary>
    /// The stored value is converted to the machine's local time on every read.
    /// </summary>
    public DateTime SigningTime => m_signingTime.ToDateTime().ToLocalTime();

    internal GeneralizedTimeValue SigningTimeNode => m_signingTime;

    internal byte[] Nonce
    {
        get
        {
            if (m_nonce != null)
            {
                // Returns the stored array itself, unlike GetNonce, which returns a copy.
                return m_nonce.Data;
            }
            return null;
        }
    }

    public byte[] GetNonce()
    {
        if (m_nonce != null)
        {
            return (byte[])m_nonce.Data.Clone();
        }
        return null;
    }

    public DistinguishedName SignerCertificate
    {
        get
        {
            if (m_signer != null)
            {
                return m_signer.GetDistinguishedName();
            }
            return null;
        }
    }

    public string GetSignerName()
    {
        if (m_signer != null)
        {
            return m_signer.ToNameString();
        }
        return null;
    }

    internal TimeStampInfo(ObjectIdentifier policy, MessageImprint messageImprint, byte[] serialNumber, DateTime signingTime, byte[] nonce = null, DistinguishedName signer = null, bool ordering = false)
    {
        if (messageImprint == null)
        {
            throw new ArgumentNullException("messageImprint");
        }
        if (serialNumber == null)
        {
            throw new ArgumentNullException("serialNumber");
        }
        // Only the year is checked, so any date from 1970 onward passes.
        if (signingTime.Year < 1970)
        {
            throw ArgumentExceptionFactory.CreateArgumentOutOfRangeException("signingTime", signingTime, "Signing time cannot be smaller than 1970-01-01.");
        }
        m_version = new Asn1Value(1);
        // A null policy falls back to DefaultPolicy.
        m_policy = new Asn1Codec(policy ?? DefaultPolicy);
        m_messageImprint = messageImprint;
        m_serialNumber = new Asn1Value(serialNumber);
        m_signingTime = new GeneralizedTimeValue(signingTime, Asn1Type.GeneralizedTime);
        // An ordering of false is left unset, so it is left out of the encoding rather than
        // written as false.
        if (ordering)
        {
            m_ordering = new Asn1Boolean(ordering);
        }
        if (nonce != null)
        {
            m_nonce = new Asn1Value(nonce);
        }
        if (signer != null)
        {
            m_signer = new CertificateInfo2(signer);
        }
    }

    internal TimeStampInfo(byte[] encoded)
    {
        // Only the required fields are created here; optional ones are created in CreateNode when
        // the input contains them.
        m_version = new Asn1Value();
        m_policy = new Asn1Codec();
        m_messageImprint = new MessageImprint();
        m_serialNumber = new Asn1Value();
        m_signingTime = new GeneralizedTimeValue();
        Asn1Encoder.Decode(this, encoded);
    }

    internal byte[] Encode() => Asn1Writer.Encode(this);

    void IAsn1Node.Begin(Asn1Type type, bool constructed, int index) => Asn1Encoder.VerifyType(Asn1Type.Sequence, type, constructed);

    IAsn1Node IAsn1Node.CreateNode(Asn1Type type, bool constructed, int index)
    {
        // Positions 0 to 4 are the required fields, in the same order Save writes them.
        switch (index)
        {
            case 0:
                return m_version;
            case 1:
                return m_policy;
            case 2:
                return m_messageImprint;
            case 3:
                return m_serialNumber;
            case 4:
                return m_signingTime;
        }
        // The signer and the extensions are recognised by these index values rather than by
        // position; each is wrapped in an adapter given 0 or 1, the same adapters Save uses.
        if (index == 65536)
        {
            m_signer = new CertificateInfo2();
            return new NodeAdapter(m_signer, 0);
        }
        if (index == 65537)
        {
            m_extensions = new ExtensionSet();
            return new ExplicitNodeAdapter(m_extensions, 1, Asn1Type.Sequence);
        }
        // Remaining elements are matched by type: an integer becomes the nonce, a boolean the
        // ordering flag and a sequence the accuracy.
        if (type == Asn1Type.Integer)
        {
            if (m_nonce == null)
            {
                m_nonce = new Asn1Value();
            }
            return m_nonce;
        }
        if (type == Asn1Type.Boolean)
        {
            if (m_ordering == null)
            {
                m_ordering = new Asn1Boolean();
            }
            return m_ordering;
        }
        if (type == Asn1Type.Sequence)
        {
            if (m_accuracy == null)
            {
                m_accuracy = new Asn1Sequence();
            }
            return m_accuracy;
        }
        return null;
    }

    void IAsn1Node.GrowNode(byte[] buffer, int offset, int count)
    {
    }

    void IAsn1Node.Finish()
    {
    }

    void IAsn1Node.Save(Asn1Writer writer)
    {
        List<IAsn1Node> nodes = new List<IAsn1Node>();
        nodes.Add(m_version);
        nodes.Add(m_policy);
        nodes.Add(m_messageImprint);
        nodes.Add(m_serialNumber);
        nodes.Add(m_signingTime);
        // Optional parts follow the five required ones and are written only when set.
        if (m_accuracy != null)
        {
            nodes.Add(m_accuracy);
        }
        if (m_ordering != null)
        {
            nodes.Add(m_ordering);
        }
        if (m_nonce != null)
        {
            nodes.Add(m_nonce);
        }
        if (m_signer != null)
        {
            nodes.Add(new NodeAdapter(m_signer, 0));
        }
        if (m_extensions != null)
        {
            nodes.Add(new ExplicitNodeAdapter(m_extensions, 1, Asn1Type.Sequence));
        }
        writer.WriteSequence(nodes);
    }

    private static readonly ObjectIdentifier DefaultPolicy = new ObjectIdentifier("1.3.6.1.4.1.51682.84.1");
}
