/*
 * Hands work from the application to one transport consumer: up to 32 commands kept in order, plus
 * one pointer slot in which each SetPointer replaces the previous action. Every add signals Wake,
 * and the consumer waits on it, then drains TryTake and TakePointer.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Ralbenex.Oracle.Transport {
 // Bounded application->transport handoff with independent latest-value pointer synchronization.
 public sealed class InteractiveWorkQueue<T>:IDisposable {
  readonly object gate=new object();readonly Queue<Action<T>> commands=new Queue<Action<T>>();readonly AutoResetEvent wake=new AutoResetEvent(false);
  Action<T> pointer;bool closed,disposed;
  public WaitHandle Wake { get { return wake; } }
  public int Count { get { lock(gate) return commands.Count; } }
  public bool TryAdd(Action<T> action) {
   if(action==null)throw new ArgumentNullException("action");
   // Once 32 commands are pending, further adds return false instead of blocking.
   lock(gate) { if(closed||commands.Count>=32)return false; commands.Enqueue(action);wake.Set();return true; }
  }
  public bool SetPointer(Action<T> action) {
   if(action==null)throw new ArgumentNullException("action");
   lock(gate){ if(closed)return false; pointer=action;wake.Set();return true; }
  }
  public bool TryTake(out Action<T> action) {
   lock(gate){ action=(!closed&&commands.Count>0)?commands.Dequeue():null; return action!=null; }
  }
  public Action<T> TakePointer() {
   lock(gate){ Action<T> result=closed?null:pointer;pointer=null;return result; }
  }
  public void ClearPointer() { lock(gate)pointer=null; }
  /// <summary>
  /// Cancel closes the queue and signals Wake so a waiting consumer returns and finds nothing.
  /// Dispose also releases the event, after which waiting on Wake throws.
  /// </summary>
  public void Cancel() { lock(gate) { if(closed)return;closed=true;commands.Clear();pointer=null;wake.Set(); } }
  public void Dispose() { lock(gate) { if(disposed)return;closed=disposed=true;commands.Clear();pointer=null;wake.Dispose(); } }
 }
}
