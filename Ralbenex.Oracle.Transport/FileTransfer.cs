/*
 * Describes a single file offer, streams a locally chosen file out in fixed-size chunks, and
 * rebuilds an incoming file on disk behind a SHA-256 check. FileSender hashes the whole file
 * before any content moves, so its FileOffer already carries the length and digest, and its Next
 * then yields chunks in order. FileReceiver expects Begin, then Append at strictly consecutive
 * offsets, then Finish, which compares the hash before moving the staging file into place. Any
 * rejected receiver step calls Cancel, which deletes the partial file and resets every field so
 * the same instance can take a new offer.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Ralbenex.Oracle.Transport
{
    public sealed class FileOffer
    {
        /// <summary>
        /// MaxBytes is 100 MiB (100 × 1,048,576) and ChunkBytes is 64 KiB. The sender never emits a
        /// larger block, and Append rejects one.
        /// </summary>
        public const long MaxBytes=104857600; public const int ChunkBytes=65536;
        public Guid Id; public string Name; public string Digest; public long Length;
        public void Validate()
        {
            // Rejects the empty Id, lengths outside 0..MaxBytes, and names that are empty, over
            // 180 chars, padded with whitespace, ending in a dot, or not in Unicode form C.
            if(Id==Guid.Empty || Length<0 || Length>MaxBytes || string.IsNullOrEmpty(Name) || Name.Length>180 || Name!=Name.Trim() || Name.EndsWith(".",StringComparison.Ordinal) || Name!=Name.Normalize(NormalizationForm.FormC)) throw new InvalidDataException("Invalid file offer.");
            // Refuses control chars, DEL, Windows path-reserved characters, surrogate halves and
            // invisible format characters.
            foreach(char c in Name) if(c<32 || c==127 || "<>:\"/\\|?*".IndexOf(c)>=0 || char.IsSurrogate(c) || char.GetUnicodeCategory(c)==UnicodeCategory.Format) throw new InvalidDataException("Unsafe file name.");
            // Only the part before the first dot is checked, so "nul.txt" gives "NUL" and is
            // rejected. A name starting with a dot gives an empty stem and is rejected too.
            string upper=Name.Split('.')[0].ToUpperInvariant();
            if(upper==""||upper=="CON"||upper=="PRN"||upper=="AUX"||upper=="NUL"||upper=="CONIN$"||upper=="CONOUT$"||upper=="CLOCK$"||(upper.Length==4&&(upper.StartsWith("COM",StringComparison.Ordinal)||upper.StartsWith("LPT",StringComparison.Ordinal))&&upper[3]>='0'&&upper[3]<='9')) throw new InvalidDataException("Reserved file name.");
            // The digest must be exactly 64 uppercase hex chars, the form FileSender builds from a
            // 32-byte hash. Lowercase fails.
            if(Digest==null || Digest.Length!=64) throw new InvalidDataException("Invalid file digest.");
            foreach(char c in Digest) if((c<'0'||c>'9')&&(c<'A'||c>'F')) throw new InvalidDataException("Invalid file digest.");
        }
        public void Write(BinaryWriter writer)
        {
            // Wire layout: 16-byte Id, a UInt16 UTF-8 byte count, the name bytes, an Int64 length,
            // then the digest as a length-prefixed BinaryWriter string. Validating first keeps the
            // name within 540 bytes, so the ushort cast cannot wrap.
            Validate(); writer.Write(Id.ToByteArray());
            byte[] name=Encoding.UTF8.GetBytes(Name); writer.Write((ushort)name.Length); writer.Write(name); writer.Write(Length); writer.Write(Digest);
        }
        public static FileOffer Read(BinaryReader reader)
        {
            byte[] identifier=reader.ReadBytes(16); if(identifier.Length!=16) throw new InvalidDataException();
            // 720 is 180 × 4, a byte bound on any name Validate could accept. The exact rules run
            // after the offer is built.
            int count=reader.ReadUInt16(); if(count<1 || count>(180*4)) throw new InvalidDataException();
            byte[] nameBytes=reader.ReadBytes(count); if(nameBytes.Length!=count) throw new InvalidDataException();
            // The strict UTF8Encoding throws on malformed bytes instead of inserting replacement
            // characters.
            FileOffer offer=new FileOffer{Id=new Guid(identifier),Name=new UTF8Encoding(false,true).GetString(nameBytes),Length=reader.ReadInt64(),Digest=reader.ReadString()};
            offer.Validate(); return offer;
        }
    }
    public sealed class FileSender:IDisposable
    {
        private readonly FileStream source;
        public readonly FileOffer Offer;
        public long Offset { get; private set; }
        public FileSender(string locallySelectedPath)
        {
            source=new FileStream(locallySelectedPath,FileMode.Open,FileAccess.Read,FileShare.Read);
            try
            {
                if(source.Length>FileOffer.MaxBytes) throw new InvalidDataException("Choose a file no larger than 100 MiB.");
                // Hashing reads the stream to its end, which is why Position is reset below. The
                // dashes are stripped to meet Validate's 64-char rule, and an unsafe file name
                // throws here, which disposes the stream.
                using(SHA256 hash=SHA256.Create()) Offer=new FileOffer{Id=Guid.NewGuid(),Name=Path.GetFileName(locallySelectedPath),Length=source.Length,Digest=BitConverter.ToString(hash.ComputeHash(source)).Replace("-","")}; Offer.Validate();
                source.Position=0;
            }
            catch { source.Dispose(); throw; }
        }
        public byte[] Next()
        {
            // A 150,000-byte file yields 65,536, 65,536 and 18,928 bytes, then an empty array,
            // which marks the end.
            if(Offset>=Offer.Length) return new byte[0];
            byte[] bytes=new byte[(int)Math.Min(FileOffer.ChunkBytes,Offer.Length-Offset)]; int total=0;
            // Read may return fewer bytes than asked, so this loops. A zero read before the chunk
            // is full means the file shrank after it was hashed.
            while(total<bytes.Length){ int n=source.Read(bytes,total,bytes.Length-total); if(n==0) throw new EndOfStreamException("Source changed during transfer."); total+=n; }
            Offset+=total; return bytes;
        }
        public void Dispose(){ try{source.Dispose();}catch(IOException){} }
    }
    public sealed class FileReceiver:IDisposable
    {
        private FileStream target; private SHA256 digest; private FileOffer offer; private string staging, destination; private long received;
        public bool Active { get { return target!=null; } }
        public Guid TransferId { get { return offer==null?Guid.Empty:offer.Id; } }
        public long Received { get { return received; } }
        public bool Begin(FileOffer value,Func<FileOffer,string> askLocalDestination)
        {
            if(Active) throw new InvalidOperationException("Finish or cancel the current file first.");
            value.Validate(); if(askLocalDestination==null) throw new ArgumentNullException("askLocalDestination");
            string chosen=askLocalDestination(value); if(string.IsNullOrEmpty(chosen)) return false;
            // Any existing path is refused, so the final Move never replaces data.
            destination=Path.GetFullPath(chosen); if(File.Exists(destination) || Directory.Exists(destination)) throw new IOException("Choose a new destination; Oracle never overwrites a file.");
            string folder=Path.GetDirectoryName(destination); if(!Directory.Exists(folder)) throw new DirectoryNotFoundException();
            // Staging sits in the destination folder, so the final Move stays on the same volume.
            staging=Path.Combine(folder,".oracle-part-"+Guid.NewGuid().ToString("N"));
            try{ target=new FileStream(staging,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536,FileOptions.WriteThrough); digest=SHA256.Create(); offer=new FileOffer{Id=value.Id,Name=value.Name,Length=value.Length,Digest=value.Digest}; received=0; return true; }
            catch{ Cancel(); throw; }
        }
        public void Append(Guid id,long offset,byte[] bytes)
        {
            // Blocks must be contiguous and must not run past the offered length. Any mismatch
            // discards the whole partial file.
            if(!Active || id!=offer.Id || offset!=received || bytes==null || bytes.Length<1 || bytes.Length>FileOffer.ChunkBytes || bytes.Length>offer.Length-received){ Cancel(); throw new InvalidDataException("File block rejected."); }
            try{ target.Write(bytes,0,bytes.Length); digest.TransformBlock(bytes,0,bytes.Length,bytes,0); received+=bytes.Length; }
            catch{ Cancel(); throw; }
        }
        public string Finish(Guid id)
        {
            if(!Active || id!=offer.Id || received!=offer.Length){ Cancel(); throw new InvalidDataException("Incomplete file."); }
            try
            {
                digest.TransformFinalBlock(new byte[0],0,0); string result=BitConverter.ToString(digest.Hash).Replace("-",""); if(result!=offer.Digest) throw new InvalidDataException("File verification failed.");
                target.Flush(true); target.Dispose(); target=null; digest.Dispose(); digest=null;
                // Tags the file with the Internet zone (ZoneId=3) in its Zone.Identifier alternate
                // stream. On volumes without alternate streams the write fails and is skipped.
                try{ File.WriteAllText(staging+":Zone.Identifier","[ZoneTransfer]\r\nZoneId=3\r\n",new UTF8Encoding(false)); }
                catch(NotSupportedException){} catch(IOException){}
                // If Move fails, for example because a file appeared at destination meanwhile, the
                // catch deletes the staging file.
                File.Move(staging,destination); string path=destination; staging=destination=null; offer=null; received=0; return path;
            }
            catch{ Cancel(); throw; }
        }
        public void Cancel()
        {
            // Can be called repeatedly. IO and access errors during cleanup are swallowed, not
            // rethrown.
            if(target!=null) try{ target.Dispose(); }catch(IOException){} finally{ target=null; }
            if(digest!=null){ digest.Dispose(); digest=null; }
            if(staging!=null) try{ File.Delete(staging); }catch(IOException){}catch(UnauthorizedAccessException){}
            staging=destination=null; offer=null; received=0;
        }
        public void Dispose(){ Cancel(); }
    }
}
