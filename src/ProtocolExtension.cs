/*
 * Pairs an extension type name, which must be non-empty, with a payload. Query is a shared
 * instance that uses QueryDefaults.QueryKeyword and the ByteSegment<byte>.otr payload.
 */
using System;

#nullable enable

internal class ProtocolExtension {

   public static readonly ProtocolExtension Query = new ProtocolExtension(QueryDefaults.QueryKeyword , ByteSegment<byte>.otr);

   public ProtocolExtension(string extensionType , ByteSegment<byte> payload) {
      // The parameter name is passed as the exception message, not as ParamName.
      if (string.IsNullOrEmpty(extensionType)) throw new ArgumentException(nameof(extensionType));
      ExtensionType = extensionType;
      Payload = payload;
   }

   public string ExtensionType {
      get => extensionTypeValue;
      private set => extensionTypeValue = value;
   }

   private string extensionTypeValue;

   public ByteSegment<byte> Payload {
      get => payloadValue;
      private set => payloadValue = value;
   }

   private ByteSegment<byte> payloadValue;
}
#nullable restore
