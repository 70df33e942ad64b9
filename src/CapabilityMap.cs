/*
 * Maps each protocol kind to a set of feature flags. GetBaseCapabilities holds a fixed table of
 * flag combinations for single kinds. GetCapabilities is the entry point: it returns the table
 * entry when one exists, and otherwise reads the kind as a bitmask and merges the table entries of
 * each set bit. No state is kept between calls, so a result depends only on the argument.
 */
using System.Collections.Concurrent;

internal static class CapabilityMap
{
    /// <summary>
    /// Returns 0 for any value without a case, including combined values, and GetCapabilities
    /// relies on that zero to fall back to per-bit lookup. Every listed case except clo includes
    /// yeu.
    /// </summary>
    private static ComponentFeatures GetBaseCapabilities(ProtocolKind kind)
    {
        switch (kind)
        {
            case ProtocolKind.cku:
            {
                return ComponentFeatures.yeu | ComponentFeatures.yfj;
            }
            case ProtocolKind.ckv:
            {
                return ComponentFeatures.yeu | ComponentFeatures.yfk;
            }
            case ProtocolKind.ckw:
            {
                return ComponentFeatures.yeu | ComponentFeatures.yfd;
            }
            case ProtocolKind.ckx:
            {
                return ComponentFeatures.yeu | ComponentFeatures.yey | ComponentFeatures.yfb;
            }
            case ProtocolKind.cky:
            {
                return ComponentFeatures.yeu | ComponentFeatures.yfb | ComponentFeatures.yfe;
            }
            case ProtocolKind.ckz:
            {
                return ComponentFeatures.yeu | ComponentFeatures.yew | ComponentFeatures.yfb | ComponentFeatures.yfm;
            }
            case ProtocolKind.cla:
            {
                return ComponentFeatures.yeu | ComponentFeatures.yev | ComponentFeatures.yez | ComponentFeatures.yfa | ComponentFeatures.yfb | ComponentFeatures.yfc | ComponentFeatures.yff | ComponentFeatures.yfq | ComponentFeatures.yfs;
            }
            case ProtocolKind.clb:
            {
                return ComponentFeatures.yeu | ComponentFeatures.yfb | ComponentFeatures.yfg | ComponentFeatures.yfh | ComponentFeatures.yfi;
            }
            case ProtocolKind.clc:
            {
                return ComponentFeatures.yeu | ComponentFeatures.yfb | ComponentFeatures.yfl;
            }
            case ProtocolKind.cld:
            {
                return ComponentFeatures.yeu | ComponentFeatures.yfb | ComponentFeatures.yfn;
            }
            case ProtocolKind.cle:
            {
                return ComponentFeatures.yeu | ComponentFeatures.yfb | ComponentFeatures.yfr;
            }
            case ProtocolKind.clf:
            {
                return ComponentFeatures.yeu | ComponentFeatures.yfb | ComponentFeatures.yfp;
            }
            case ProtocolKind.clg:
            {
                return ComponentFeatures.yeu | ComponentFeatures.yfa | ComponentFeatures.yfq;
            }
            case ProtocolKind.clh:
            {
                return ComponentFeatures.yeu | ComponentFeatures.yfa | ComponentFeatures.yfb | ComponentFeatures.yfs;
            }
            case ProtocolKind.cli:
            {
                return ComponentFeatures.yeu | ComponentFeatures.yez | ComponentFeatures.yfa | ComponentFeatures.yff;
            }
            case ProtocolKind.clj:
            {
                return ComponentFeatures.yeu | ComponentFeatures.yfa | ComponentFeatures.yfc | ComponentFeatures.yff;
            }
            case ProtocolKind.clk:
            {
                return ComponentFeatures.yeu | ComponentFeatures.yev | ComponentFeatures.yfa | ComponentFeatures.yff;
            }
            case ProtocolKind.cll:
            {
                return ComponentFeatures.yeu | ComponentFeatures.yfa | ComponentFeatures.yff;
            }
            case ProtocolKind.clm:
            {
                return ComponentFeatures.yeu | ComponentFeatures.yew | ComponentFeatures.yfb | ComponentFeatures.yfe | ComponentFeatures.yfg | ComponentFeatures.yfh | ComponentFeatures.yfi | ComponentFeatures.yfm;
            }
            case ProtocolKind.cln:
            {
                return ComponentFeatures.yeu | ComponentFeatures.yew | ComponentFeatures.yex | ComponentFeatures.yey | ComponentFeatures.yfb | ComponentFeatures.yfe | ComponentFeatures.yfm;
            }
            // Casting int.MaxValue sets all 31 low flag bits at once instead of naming members.
            case ProtocolKind.clo:
            {
                return (ComponentFeatures)int.MaxValue;
            }
        }

        return 0;
    }

    public static ComponentFeatures GetCapabilities(ProtocolKind kind)
    {
        // A nonzero base set ends the lookup, so a kind that has its own case is never split into
        // bits.
        ComponentFeatures features = GetBaseCapabilities(kind);
        if (features != 0)
        {
            return features;
        }

        // Walks the single-bit values 1, 2, 4 and so on up to 2^30. Shifting past 2^30 gives a
        // negative int, which the flag > 0 test stops on, so bit 31 is never checked. For a value
        // 6 with no case of its own, flags 2 and 4 match and their sets are ORed. Bits with no
        // case add 0, and a kind of 0 returns 0.
        for (int flag = 1; flag > 0 && flag <= 1073741824; flag <<= 1)
        {
            // Comparing with flag tests only that this one bit is set in kind.
            if ((flag & (int)kind) == flag)
            {
                features |= GetBaseCapabilities((ProtocolKind)flag);
            }
        }

        return features;
    }
}
