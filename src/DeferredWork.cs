/*
 * Holds a FIFO work queue drained in bounded passes, and a counter naming the current field.
 */
using System;
using System.Collections.Generic;

namespace AscendantEnchantments;

internal sealed class DeferredQueue<T>
{
    private readonly Queue<T> queue=new();
    internal void Add(T entry)=>queue.Enqueue(entry);
    internal void Clear()=>queue.Clear();
    internal void Drain(Action<T> execute,Action<Exception> failed)
    {
        // Only entries queued before this pass run; entries added by execute wait, and one failure
        // doesn't stop the rest.
        var scheduled=queue.Count;
        while(scheduled-->0&&queue.Count>0)
        {
            var entry=queue.Dequeue();
            try{execute(entry);}catch(Exception e){failed(e);}
        }
    }
}

internal sealed class FieldGeneration
{
    private long current;
    /// <summary>
    /// Each call makes every earlier id fail IsCurrent.
    /// </summary>
    internal long Replace()=>++current;
    internal bool IsCurrent(long id)=>id==current;
}
