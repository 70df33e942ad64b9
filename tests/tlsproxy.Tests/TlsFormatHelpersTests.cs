/*
 * Tests that TlsFormatHelpers turns config text into TLS version flags and header formats, and
 * version flags back into text.
 */
using System;
using Rebex.Net;
using Rebex.TlsProxy.Util;
using Xunit;

public class TlsFormatHelpersTests
{
    [Fact]
    public void TlsVersionListsRoundTripThroughTheirConfigText()
    {
        TlsVersion versions = TlsFormatHelpers.ParseTlsVersion("TLS12,TLS13");

        Assert.Equal(TlsVersion.TLS12 | TlsVersion.TLS13, versions);
        // Formatting the parsed flags gives back the same comma-separated text, and no version at
        // all formats as "?".
        Assert.Equal("TLS12,TLS13", TlsFormatHelpers.FormatTlsVersionFlags(versions));
        Assert.Equal("?", TlsFormatHelpers.TlsVersionToString(TlsVersion.None));
    }

    [Fact]
    public void HeaderFormatsAcceptTheirSpellingsAndRefuseOthers()
    {
        // Both spellings accepted here differ in case and hyphenation from the enum member names.
        Assert.Equal(HttpHeaderFormat.UrlEncoded, TlsFormatHelpers.ParseHeaderFormat("URL-Encoded"));
        Assert.Equal(HttpHeaderFormat.Base64, TlsFormatHelpers.ParseHeaderFormat("base-64"));
        // A spelling outside the accepted ones throws FormatException rather than returning a
        // default.
        Assert.Throws<FormatException>(() => TlsFormatHelpers.ParseHeaderFormat(" none"));
    }
}
