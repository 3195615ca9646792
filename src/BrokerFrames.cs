/*
 * Sends and receives length-prefixed UTF-8 frames over a stream: a 4-byte BitConverter length,
 * then the payload. Read bounds the whole frame with a deadline. ReadOwned waits for the first
 * byte with no deadline while ownership holds, then Read finishes the frame within at most five
 * seconds. Every stream call goes through TransportProbe.Bounded, and payload buffers are zeroed
 * after use.
 */
using System;
using System.Data;
using System.IO;
using System.IO.Pipes;
using System.Security;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace Quaratra {
  static class BrokerFrames {
   /// <summary>
   /// Without a BOM, and with strict decoding that throws on invalid bytes instead of substituting
   /// characters.
   /// </summary>
   static readonly System.Text.UTF8Encoding Utf8 = new System.Text.UTF8Encoding(false, true);
   /// <summary>
   /// The timer checks at once and then every pollMs; a false result or any exception cancels the
   /// read.
   /// </summary>
   internal static async Task<string> ReadOwned(Stream stream,CancellationToken cancellation,Func<bool> stillOwner,int pollMs=1000){using(var owned=CancellationTokenSource.CreateLinkedTokenSource(cancellation))using(new Timer(_=>{try{if(!stillOwner())owned.Cancel();}catch(ObjectDisposedException){}catch{try{owned.Cancel();}catch(ObjectDisposedException){}}},null,0,pollMs))return await BrokerFrames.Read(stream,owned.Token,establishedOwner:true);}
   internal static async Task<string> Read(Stream stream,CancellationToken cancellation,int deadlineMs=15000,bool establishedOwner=false){var header=new byte[4];int length;
    // An owner waits here for the first header byte with no deadline, so start=1 leaves ReadExact
    // three bytes to fill.
    int start=0;if(establishedOwner){if(await TransportProbe.Bounded(stream.ReadAsync(header,0,1,cancellation),cancellation)==0)throw new EndOfStreamException();start=1;}
    using(var bounded=CancellationTokenSource.CreateLinkedTokenSource(cancellation)){bounded.CancelAfter(establishedOwner?Math.Min(5000,deadlineMs):deadlineMs);
     // Lengths outside 2..8192 are rejected before allocating, so 9000 never reaches new byte[].
     await ReadExact(stream,header,bounded.Token,start);length=BitConverter.ToInt32(header,0);if(length<2||length>8192)throw new InvalidDataException();var data=new byte[length];try{await ReadExact(stream,data,bounded.Token);return Utf8.GetString(data);}finally{Array.Clear(data,0,data.Length);}}}
   static async Task ReadExact(Stream stream,byte[] buffer,CancellationToken cancellation,int position=0){while(position<buffer.Length){int read=await TransportProbe.Bounded(stream.ReadAsync(buffer,position,buffer.Length-position,cancellation),cancellation);if(read==0)throw new EndOfStreamException();position+=read;}}
   /// <summary>
   /// The 8192 limit counts encoded bytes, not characters.
   /// </summary>
   internal static async Task Write(Stream stream,string value,CancellationToken cancellation){var data=Utf8.GetBytes(value);if(data.Length>8192){Array.Clear(data,0,data.Length);throw new InvalidDataException();}
    // One five-second budget covers both the length and payload writes.
    try{using(var bounded=CancellationTokenSource.CreateLinkedTokenSource(cancellation)){bounded.CancelAfter(5000);var length=BitConverter.GetBytes(data.Length);await TransportProbe.Bounded(stream.WriteAsync(length,0,length.Length,bounded.Token),bounded.Token);await TransportProbe.Bounded(stream.WriteAsync(data,0,data.Length,bounded.Token),bounded.Token);}}
    finally{Array.Clear(data,0,data.Length);}}
 }
}
