/*
 * Decides whether an invitation session is still live from two clocks: the wall clock must lie
 * between issue time and expiry, and the monotonic clock must show a renewal within the last 30
 * seconds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Ralbenex.Oracle.Transport {
 public sealed class InvitationLease {
  readonly long expiresAt,issuedAt;readonly Func<long> utc,monotonic;long renewedAt;int stopped;
  public InvitationLease(long expiresAt):this(expiresAt,()=>DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),()=>checked((long)(Stopwatch.GetTimestamp()*1000.0/Stopwatch.Frequency))) {}
  public InvitationLease(long expiresAt,Func<long> utc,Func<long> monotonic) {
   // In Unix milliseconds, the expiry must be after the issue time and at most 600000 ms (ten
   // minutes) later.
   this.utc=utc;this.monotonic=monotonic;issuedAt=utc();if(expiresAt<=issuedAt||expiresAt>issuedAt+600000L) throw new InvalidDataException("Invalid invitation session lifetime.");this.expiresAt=expiresAt;renewedAt=monotonic();
  }
  public bool Current { get { long idle=monotonic()-Interlocked.Read(ref renewedAt),current=utc();return Volatile.Read(ref stopped)==0&&current>=issuedAt&&current<expiresAt&&idle>=0&&idle<30000; } }
  /// <summary>
  /// Renewing a lapsed lease stops it for good instead of reviving it.
  /// </summary>
  public void Renew() { if(!Current) Stop(); else Interlocked.Exchange(ref renewedAt,monotonic()); }
  public void Stop() { Interlocked.Exchange(ref stopped,1); }
 }
}
