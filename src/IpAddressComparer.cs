using System;
using System.Net;
using System.Net.Sockets;

internal static class IpAddressComparer
{
    /// <summary>
    /// Compares the specified IPv4 or IPv6 address to another IPv4 or IPv6 address.
    /// </summary>
    /// <param name="address">One IPv4 or IPv6 address to compare to the other IPv4 or IPv6 address.</param>
    /// <param name="otherAddress">The other IPv4 or IPv6 address to compare to one IPv4 or IPv6 address.</param>
    /// <returns>A signed number indicating the relative values of address and otherAddress. The return value has these meanings: Value Type Condition Less than zero address is less than otherAddress. Zero address equals otherAddress. Greater than zero address is greater than otherAddress.</returns>
    public static int Compare(this IPAddress address, IPAddress otherAddress)
    {
        // Null from TryCompare means the pair mixes families that cannot be matched, such as an
        // IPv4 address and a plain IPv6 address.
        return (address.TryCompare(otherAddress))
                ?? throw new ArgumentException("Invalid combination of IPv4/IPv6 addresses.");
    }

    public static int? TryCompare(this IPAddress address1, IPAddress address2)
    {
        (AddressFamily, AddressFamily) addressFamily = (address1.AddressFamily, address2.AddressFamily);

        if (addressFamily.Item1 == AddressFamily.InterNetwork)
        {
            // both addresses are IPv4, so just compare the bytes of the address
            if (addressFamily.Item2 == AddressFamily.InterNetwork)
                return ByteArrayComparer.CompareBytes(address1.GetAddressBytes(), address2.GetAddressBytes());

            // if the second address is a mapped IPv6 address, convert it to IPv4 and compare the bytes
            if (addressFamily.Item2 == AddressFamily.InterNetworkV6 && address2.IsIPv4MappedToIPv6)
                return ByteArrayComparer.CompareBytes(address1.GetAddressBytes(), address2.MapToIPv4().GetAddressBytes());

            return null;
        }

        // Families other than IPv4 and IPv6 have no defined ordering here.
        if (addressFamily.Item1 != AddressFamily.InterNetworkV6) return null;

        switch (addressFamily.Item2)
        {
            case AddressFamily.InterNetworkV6:
                // both addresses are IPv6, they are only comparable if both or neither are mapped
                if (address1.IsIPv4MappedToIPv6 != address2.IsIPv4MappedToIPv6) return null;
                // Both are plain IPv6 or both mapped, so their sixteen bytes compare directly.
                break;
            // if the first address is a mapped IPv6 address, convert it to IPv4 and compare the bytes
            case AddressFamily.InterNetwork when address1.IsIPv4MappedToIPv6:
                // The mirror of the IPv4-first case: the mapped side is reduced to four bytes so
                // lengths match.
                return ByteArrayComparer.CompareBytes(
                    address1.MapToIPv4().GetAddressBytes(),
                    address2.GetAddressBytes());
            default:
                return null;
        }

        // return the results of the compare
        return ByteArrayComparer.CompareBytes(address1.GetAddressBytes(), address2.GetAddressBytes());
    }
}
