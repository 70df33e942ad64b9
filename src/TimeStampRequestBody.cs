/*
 * Decodes a three-element sequence into three Asn1Value nodes and can write them back out. The
 * constructor creates all three nodes before Decode runs, and Decode hands them out by position
 * through CreateNode.
 */
using System.Collections.Generic;
using Rebex.Security.Cryptography.Asn1;

internal class TimeStampRequestBody : IAsn1Node
{
    private Asn1Value m_firstValue;

    private Asn1Value m_secondValue;

    private Asn1Value m_thirdValue;

    public TimeStampRequestBody(byte[] encoded)
    {
        m_firstValue = new Asn1Value();
        m_secondValue = new Asn1Value();
        m_thirdValue = new Asn1Value();
        Asn1Encoder.Decode(this, encoded);
    }

    void IAsn1Node.Begin(Asn1Type type, bool constructed, int index) => Asn1Encoder.VerifyType(Asn1Type.Sequence, type, constructed);

    IAsn1Node IAsn1Node.CreateNode(Asn1Type type, bool constructed, int index)
    {
        // Elements after the third get no node from this method.
        switch (index)
        {
            case 0:
                return m_firstValue;
            case 1:
                return m_secondValue;
            case 2:
                return m_thirdValue;
            default:
                return null;
        }
    }

    void IAsn1Node.GrowNode(byte[] buffer, int offset, int count)
    {
    }

    void IAsn1Node.Finish()
    {
    }

    void IAsn1Node.Save(Asn1Writer writer)
    {
        // The constructor always creates all three nodes, so each one is written back in decode
        // order.
        List<IAsn1Node> nodes = new List<IAsn1Node>();
        if (m_firstValue != null)
        {
            nodes.Add(m_firstValue);
        }
        if (m_secondValue != null)
        {
            nodes.Add(m_secondValue);
        }
        if (m_thirdValue != null)
        {
            nodes.Add(m_thirdValue);
        }
        writer.WriteSequence(nodes);
    }
}
