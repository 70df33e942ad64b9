/*
 * Holds a status value, optional free-text strings and optional failure bits, and maps them to and
 * from an ASN.1 sequence. Decoding runs through the IAsn1Node callbacks: Begin checks that the
 * input is a sequence, then CreateNode hands out the child node for each element and creates the
 * optional ones only when they appear. Save writes the status and then whichever optional parts
 * exist. ToString builds a readable message from the status name and the joined text.
 */
using System.Collections.Generic;
using Rebex.Security.Cryptography.Asn1;

internal class PkiStatusInfo : IAsn1Node
{
    private Asn1Value m_status;

    private StatusStringSequence m_statusStrings;

    private string m_statusText;

    private SignatureValue m_failInfo;

    public PkiStatus Status => (PkiStatus)m_status.ToInt32();

    public string StatusText
    {
        get
        {
            if (m_statusStrings == null)
            {
                return null;
            }
            if (m_statusText == null)
            {
                // The text is joined once and cached, so items added to the list afterwards do not
                // appear in it.
                m_statusText = StringFormatter.Join(" ", m_statusStrings.Items);
            }
            return m_statusText;
        }
    }

    public int? FailInfo
    {
        get
        {
            if (m_failInfo != null)
            {
                return (int)m_failInfo.GetValue();
            }
            return null;
        }
    }

    /// <summary>
    /// Used for decoding: only the status node exists at first, and the optional children are
    /// created in CreateNode when the input contains them.
    /// </summary>
    internal PkiStatusInfo() => m_status = new Asn1Value();

    internal PkiStatusInfo(PkiStatus status, string statusText = null)
    {
        m_status = new Asn1Value((int)status);
        // A null text leaves the string list unset, so Save writes only the status.
        if (statusText != null)
        {
            m_statusStrings = new StatusStringSequence { new Challenge(Asn1Type.Utf8String, TextEncodings.Utf8, statusText) };
        }
    }

    void IAsn1Node.Begin(Asn1Type type, bool constructed, int index) => Asn1Encoder.VerifyType(Asn1Type.Sequence, type, constructed);

    IAsn1Node IAsn1Node.CreateNode(Asn1Type type, bool constructed, int index)
    {
        // Element 0 is always the status; later elements are told apart by their ASN.1 type, not
        // by position.
        if (index == 0)
        {
            return m_status;
        }
        if (type == Asn1Type.Sequence)
        {
            if (m_statusStrings == null)
            {
                m_statusStrings = new StatusStringSequence();
            }
            return m_statusStrings;
        }
        if (type == Asn1Type.BitString)
        {
            if (m_failInfo == null)
            {
                m_failInfo = new SignatureValue();
            }
            return m_failInfo;
        }
        // Any other type gets no node from this method.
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
        nodes.Add(m_status);
        if (m_statusStrings != null)
        {
            nodes.Add(m_statusStrings);
        }
        if (m_failInfo != null)
        {
            nodes.Add(m_failInfo);
        }
        writer.WriteSequence(nodes);
    }

    private static string GetStatusName(PkiStatus status)
    {
        switch (status)
        {
            case PkiStatus.Granted:
                return "Granted";
            case PkiStatus.GrantedWithModifications:
                return "GrantedWithModifications";
            case PkiStatus.Rejected:
                return "Rejected";
            case PkiStatus.Waiting:
                return "Waiting";
            case PkiStatus.RevocationWarning:
                return "RevocationWarning";
            case PkiStatus.Revoked:
                return "Revoked";
            default:
                // Unknown values print as two-digit hex; for example, 7 gives "0x07".
                return StringFormatter.Format("0x{0:X2}", (int)status);
        }
    }

    public override string ToString()
    {
        if (StatusText != null && StatusText.Length != 0)
        {
            // For example, Rejected with the text "bad input" gives "(Rejected) bad input."; a
            // text that already ends in a period gets no second one.
            return StringFormatter.Format("({0}) {1}{2}", GetStatusName(Status), StatusText, StatusText[StatusText.Length - 1] == '.' ? "" : ".");
        }
        return StringFormatter.Format("{0}.", GetStatusName(Status));
    }
}
