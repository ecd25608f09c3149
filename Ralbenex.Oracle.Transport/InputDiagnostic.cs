/*
 * Keeps thread-safe counts of input events along with the largest poll time and the largest
 * in-flight input count seen, and formats them into one line of text that holds no input content.
 */
using System;
using System.Globalization;
using System.Threading;

namespace Ralbenex.Oracle.Transport {
 public sealed class InputDiagnostic {
  readonly long[] counts=new long[8];
  long maximumPoll;
  int maximumInputWindow;
  public void PipelineDepth(int value) {
   if(value<0||value>ControllerClient.MaxInputBurst) throw new ArgumentOutOfRangeException("value");
   // Lock-free running maximum: the compare-exchange is retried until the stored value is at least
   // value; if another thread changed it first, the loop reads it again.
   int snapshot; do { snapshot=maximumInputWindow; if(snapshot>=value) break; } while(Interlocked.CompareExchange(ref maximumInputWindow,value,snapshot)!=snapshot);
  }
  public void Record(InputDiagnosticEvent kind) {
   if(!Enum.IsDefined(typeof(InputDiagnosticEvent),kind)) throw new ArgumentOutOfRangeException("kind");
   Interlocked.Increment(ref counts[(int)kind]);
  }
  public void PollMilliseconds(int value) {
   if(value<0) throw new ArgumentOutOfRangeException("value");
   // Poll times above 120000 ms are recorded as 120000.
   long clamped=Math.Min(value,120000L),snapshot;
   do { snapshot=Interlocked.Read(ref maximumPoll);if(snapshot>=clamped)break; } while(Interlocked.CompareExchange(ref maximumPoll,clamped,snapshot)!=snapshot);
  }
  public string Summary() {
   string[] parts=new string[counts.Length];
   // Each index is cast back to the event type for its name; an index with no defined member
   // prints as its number.
   for(int i=0;i<parts.Length;i++) parts[i]=((InputDiagnosticEvent)i)+"="+Interlocked.Read(ref counts[i]).ToString(CultureInfo.InvariantCulture);
   return "Input counters: "+String.Join(", ",parts)+", maxPollMs="+Interlocked.Read(ref maximumPoll).ToString(CultureInfo.InvariantCulture)+", maxInputInFlight="+maximumInputWindow.ToString(CultureInfo.InvariantCulture)+". Counts only; no input content retained.";
  }
 }
}
