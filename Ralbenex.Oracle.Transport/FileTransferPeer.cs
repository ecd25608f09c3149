/*
 * Runs a one-file-at-a-time, stop-and-wait transfer protocol over Packets, sending through
 * FileSender and receiving through FileReceiver. The transport loop feeds inbound packets to
 * Receive and pulls outbound ones from Next. Send, Decide, Receive, Next, Cancel and Dispose all
 * take the same gate lock, so state changes are serialized. A sender offers, waits for acceptance,
 * then sends one chunk per acknowledgement and a finish message, and the receiver answers each
 * step with a FileReply. Deadlines, a session byte budget and caps on queued, offered and
 * cancelled items bound how much work the other device can cause.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

namespace Ralbenex.Oracle.Transport
{
    public sealed class FileTransferPeer : IDisposable
    {
        /// <summary>
        /// 256 MiB across all files offered in either direction during the session.
        /// </summary>
        private const long MaxSessionFileBytes = 268435456;
        private readonly object gate = new object();
        private readonly Queue<Packet> outgoing = new Queue<Packet>();
        private readonly HashSet<Guid> seen = new HashSet<Guid>();
        private readonly HashSet<Guid> cancelled = new HashSet<Guid>();
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly FileReceiver receiver = new FileReceiver();
        private FileSender sender;
        private FileOffer pending;
        private bool stopped;
        /// <summary>
        /// Sending-side phase: 0 means the offer is sent; 1 means the next block can be sent; 2
        /// means a block is awaiting its ack; 3 means finish is sent and awaiting verification.
        /// </summary>
        private int phase;
        private long expectedOffset;
        private long totalBytes;
        /// <summary>
        /// Seconds on clock after which a busy transfer expires: 180 for an offer to be decided, 30
        /// between later steps.
        /// </summary>
        private double deadline;
        public Action Changed;

        public string Status { get; private set; }
        public FileOffer Pending { get { lock(gate) return pending; } }
        public bool Busy { get { lock(gate) return sender != null || pending != null || receiver.Active; } }

        public FileTransferPeer(){ Status = "File transfer off. Each file needs separate local acceptance."; }
        /// <summary>
        /// Changed runs while the gate lock is held, so a handler that blocks stalls every other
        /// call.
        /// </summary>
        private void Report(string message){ Status=message; Action changed=Changed; if(changed!=null) changed(); }
        private void RequireActive(){ if(stopped) throw new ObjectDisposedException("file transfer"); }
        private void Enqueue(MessageType type,byte[] data)
        {
            // Pending outbound messages are capped at 8. Overflow throws instead of growing the
            // queue.
            if(outgoing.Count>=8) throw new InvalidDataException("File message queue exceeded.");
            outgoing.Enqueue(new Packet{Type=type,Data=data});
        }
        private void Reply(Guid id,byte state,long offset)
        {
            // State codes: 0 declined or cancelled, 1 accepted, 2 block stored with offset = bytes
            // received, 3 verified with offset = final length.
            Enqueue(MessageType.FileReply,Wire.Encode(w=>{w.Write(id.ToByteArray());w.Write(state);w.Write(offset);}));
        }
        public void Send(string locallySelectedPath)
        {
            lock(gate)
            {
                RequireActive();
                if(Busy) throw new InvalidOperationException("One file at a time. Finish or cancel the current transfer.");
                sender=new FileSender(locallySelectedPath);
                // The budget is charged when the offer is made, not as bytes move.
                if(totalBytes+sender.Offer.Length>MaxSessionFileBytes)
                {
                    sender.Dispose(); sender=null;
                    throw new InvalidOperationException("Session file limit reached.");
                }
                totalBytes+=sender.Offer.Length;
                phase=0; deadline=clock.Elapsed.TotalSeconds+180;
                Enqueue(MessageType.FileOffer,Wire.Encode(sender.Offer.Write));
                Report("Waiting for the other device to accept "+sender.Offer.Name+" ("+sender.Offer.Length+" bytes).");
            }
        }
        public void Decide(Guid id,string locallyChosenDestination)
        {
            lock(gate)
            {
                RequireActive();
                if(pending==null || pending.Id!=id || clock.Elapsed.TotalSeconds>deadline) throw new InvalidOperationException("File offer expired.");
                FileOffer offer=pending; pending=null;
                try
                {
                    // A null or empty destination makes Begin return false, which goes out as a
                    // decline.
                    bool accepted=receiver.Begin(offer,_=>locallyChosenDestination);
                    Reply(id,accepted?(byte)1:(byte)0,0);
                    deadline=clock.Elapsed.TotalSeconds+30;
                    Report(accepted?"Receiving "+offer.Name+". Cancel file stops this transfer.":"File declined. No file contents were accepted.");
                }
                catch
                {
                    // A failure in Begin, such as an existing destination, is still answered with
                    // a decline so the sender stops waiting.
                    receiver.Cancel(); Reply(id,0,0); Report("File could not be accepted. Choose a new destination."); throw;
                }
            }
        }
        private static Guid ReadId(BinaryReader r){ byte[] b=r.ReadBytes(16); if(b.Length!=16) throw new InvalidDataException(); return new Guid(b); }
        public void Receive(Packet packet)
        {
            lock(gate)
            {
                RequireActive();
                // 65600 leaves room for a full 64 KiB chunk plus its 28-byte id, offset and count
                // header.
                if(packet.Data==null || packet.Data.Length>65600) throw new InvalidDataException("File packet too large.");
                // Every non-offer message starts with the transfer id, so traffic for a cancelled
                // transfer is dropped silently.
                if(packet.Type!=MessageType.FileOffer && packet.Data.Length>=16)
                {
                    byte[] b=new byte[16]; Buffer.BlockCopy(packet.Data,0,b,0,16);
                    if(cancelled.Contains(new Guid(b))) return;
                }
                if(packet.Type==MessageType.FileOffer)
                {
                    FileOffer offer=null; Wire.Decode(packet.Data,r=>offer=FileOffer.Read(r));
                    // Each offer id is taken once. After 32 recorded offers, every further offer
                    // throws.
                    if(seen.Count>=32 || !seen.Add(offer.Id)) throw new InvalidDataException("Repeated file offer.");
                    // A busy peer or an exceeded budget declines at once. Otherwise the offer is
                    // charged and held for a local Decide.
                    if(Busy || totalBytes+offer.Length>MaxSessionFileBytes){ Reply(offer.Id,0,0); return; }
                    totalBytes+=offer.Length; pending=offer; deadline=clock.Elapsed.TotalSeconds+180;
                    Report("Incoming file: "+offer.Name+" ("+offer.Length+" bytes). Accept locally or decline.");
                }
                else if(packet.Type==MessageType.FileCancel)
                {
                    Guid id=Guid.Empty; Wire.Decode(packet.Data,r=>id=ReadId(r));
                    // A cancel for any other id is ignored. Recording the id drops stray later
                    // packets for it.
                    if(CurrentId()==id){ cancelled.Add(id); Clear(); Report("File transfer cancelled by the other device. Incomplete data removed."); }
                }
                else if(packet.Type==MessageType.FileReply)
                {
                    Guid id=Guid.Empty; byte state=0; long value=0;
                    Wire.Decode(packet.Data,r=>{id=ReadId(r);state=r.ReadByte();value=r.ReadInt64();});
                    if(sender==null || sender.Offer.Id!=id || state>3 || value<0) throw new InvalidDataException("Unexpected file acknowledgement.");
                    // Replies must follow phase order. For 150,000 bytes, accept with 0 moves
                    // phase 0→1. Each block's ack must carry expectedOffset: 65,536, then 131,072,
                    // then 150,000. Next then sends FileFinish, and the state-3 reply must carry
                    // 150,000.
                    if(state==0){ Clear(); Report("The other device declined or cancelled the file."); return; }
                    if(state==1 && phase==0 && value==0){ phase=1; deadline=clock.Elapsed.TotalSeconds+30; Report("File accepted. Sending selected file only."); return; }
                    if(state==2 && phase==2 && value==expectedOffset){ phase=1; deadline=clock.Elapsed.TotalSeconds+30; Report("Sent "+value+" / "+sender.Offer.Length+" bytes."); return; }
                    if(state==3 && phase==3 && value==sender.Offer.Length){ Clear(); Report("Transfer complete. The receiving device confirmed the SHA-256 check."); return; }
                    throw new InvalidDataException("File acknowledgement is out of order.");
                }
                else if(packet.Type==MessageType.FileChunk)
                {
                    Guid id=Guid.Empty; long offset=0; byte[] bytes=null;
                    Wire.Decode(packet.Data,r=>{id=ReadId(r);offset=r.ReadInt64();int count=r.ReadInt32();if(count<1||count>FileOffer.ChunkBytes) throw new InvalidDataException();bytes=r.ReadBytes(count);if(bytes.Length!=count) throw new InvalidDataException();});
                    // Append cancels on any out-of-sequence block. The buffer is zeroed once
                    // written.
                    receiver.Append(id,offset,bytes); Array.Clear(bytes,0,bytes.Length);
                    Reply(id,2,receiver.Received); deadline=clock.Elapsed.TotalSeconds+30;
                    Report("Receiving file: "+receiver.Received+" bytes verified in sequence.");
                }
                else if(packet.Type==MessageType.FileFinish)
                {
                    Guid id=Guid.Empty; Wire.Decode(packet.Data,r=>id=ReadId(r));
                    // Read before Finish, because a successful Finish resets Received to zero.
                    long length=receiver.Received;
                    receiver.Finish(id); Reply(id,3,length); Report("File received and SHA-256 verified. It has not been opened.");
                }
                else throw new InvalidDataException("Unexpected file message.");
            }
        }
        /// <summary>
        /// Picks the sending transfer first, then an undecided offer, then an active receive.
        /// Returns Guid.Empty when idle.
        /// </summary>
        private Guid CurrentId(){ return sender!=null?sender.Offer.Id:pending!=null?pending.Id:receiver.TransferId; }
        public Packet Next()
        {
            lock(gate)
            {
                // Expiry is noticed only when Next is polled (and in Decide for offers), so the
                // caller must poll regularly.
                RequireActive(); if(Busy && clock.Elapsed.TotalSeconds>deadline) Cancel();
                if(outgoing.Count>0) return outgoing.Dequeue();
                if(sender==null || phase!=1) return null;
                // Offset is taken before sender.Next advances it, so the chunk carries its start
                // position.
                Guid id=sender.Offer.Id; long offset=sender.Offset; byte[] bytes=sender.Next();
                if(bytes.Length==0){ phase=3; return new Packet{Type=MessageType.FileFinish,Data=id.ToByteArray()}; }
                // Phase 2 holds back further chunks until the matching ack returns it to 1,
                // keeping one block in flight.
                phase=2; expectedOffset=sender.Offset;
                return new Packet{Type=MessageType.FileChunk,Data=Wire.Encode(w=>{w.Write(id.ToByteArray());w.Write(offset);w.Write(bytes.Length);w.Write(bytes);})};
            }
        }
        private void Clear()
        {
            if(sender!=null){ sender.Dispose(); sender=null; }
            // The outbound queue and the seen and cancelled sets are left as they are.
            receiver.Cancel(); pending=null; phase=0;
        }
        public void Cancel()
        {
            lock(gate)
            {
                RequireActive(); Guid id=CurrentId();
                // After 64 cancelled ids, Cancel throws before clearing anything.
                if(id!=Guid.Empty){ if(cancelled.Count>=64) throw new InvalidOperationException("Session cancellation limit reached."); cancelled.Add(id); }
                // Queued messages for the old transfer are dropped, and only the cancel notice is
                // queued.
                Clear(); outgoing.Clear(); if(id!=Guid.Empty) Enqueue(MessageType.FileCancel,id.ToByteArray());
                Report("File transfer cancelled. Incomplete data removed.");
            }
        }
        public void Dispose()
        {
            lock(gate)
            {
                // After this, RequireActive throws ObjectDisposedException. A second Dispose
                // returns quietly.
                if(stopped) return; stopped=true; Clear(); outgoing.Clear(); Report("File access off. Incomplete data removed.");
            }
        }
    }
}
