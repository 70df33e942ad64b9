/*
 * Talks to a Pageant agent through shared memory and a window message. Connect finds the window
 * with PageantNative.rhv and creates a 262144-byte memory-mapped file named after the thread id
 * from rhw. Send writes the request into a view of that mapping and passes the mapping name to the
 * window in a copy-data structure via rhx. Receive reads from that same view, so it must follow
 * Send.
 */
using System;
using System.Runtime.InteropServices;
using System.IO.MemoryMappedFiles;
using Rebex.Net;

#nullable enable

internal partial struct PageantAgentTransport : IAgentTransport , IDisposable {

   private const string WindowNotFoundMessage = @"Unable to find Pageant window.";
   /// <summary>
   /// x8 gives eight lowercase hex digits, so thread id 4660 yields "PageantRequest00001234".
   /// </summary>
   private const string MappingNameFormat = @"PageantRequest{0:x8}";
   private const string SendFailedMessage = @"Sending 'AGENT_COPYDATA_ID' message to the Pageant window failed.";
   private MemoryMappedFile? mappedFile;
   private string? mappingName;
   private nint mappingNamePointer;
   private MemoryMappedViewStream? viewStream;
   private nint windowHandle;
   private nint copyDataPointer;

   public void Dispose() => Close();

   public void Connect(ConnectionInfo connectionInfo , int timeout) {
      windowHandle = PageantNative.rhv(@"Pageant" , @"Pageant");
      if (windowHandle == IntPtr.Zero) throw new SshException(WindowNotFoundMessage);
      var threadId = PageantNative.rhw();

      mappingName = StringFormatter.xhg(MappingNameFormat , threadId);
      mappedFile = MemoryMappedFile.CreateNew(mappingName , 262144L , MemoryMappedFileAccess.ReadWrite);
   }

   public int Send(ByteSegment<byte> data) {
      var copyData = default(PageantNative.CopyDataStruct);
      mappingNamePointer = Marshal.StringToHGlobalAnsi(mappingName);
      copyData.cow = new UIntPtr(0x804E50BAu);
      copyData.coy = mappingNamePointer;
      // The extra one counts the terminating null that StringToHGlobalAnsi appends.
      copyData.cox = mappingName.Length + 1;

      copyDataPointer = Marshal.AllocHGlobal(PageantNative.bnq);
      Marshal.StructureToPtr(copyData , copyDataPointer , false);
      viewStream = mappedFile.CreateViewStream(0L , 262144L);
      viewStream.Write(data.ots , data.ott , data.otu);
      // Rewinding lets Receive read the mapping from its start.
      viewStream.Position = 0;

      nint result = PageantNative.rhx(windowHandle , 74u , IntPtr.Zero , copyDataPointer);
      if (result.ToInt64() > 0) {
         return data.otu;
      }
      throw new SshException(SendFailedMessage);
   }

   public int Receive(ByteSegment<byte> buffer) => viewStream.Read(buffer.ots , buffer.ott , buffer.otu);
}
#nullable restore
