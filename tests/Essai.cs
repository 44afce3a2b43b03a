/*
 * Two TuyauMemoire ends each read from their own blocking queue, and Envoyer puts a copy of the
 * bytes on the partner's queue. Disposing either end completes its own queue and then disposes the
 * partner, so once its queue is drained, Recevoir on either end yields null. Attendre.Que polls a
 * condition every 50 ms and fails the test with "délai dépassé" once the deadline passes.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Onyx;
using Xunit;

// Helpers for the tests: an in-memory pipe pair, and a wait on a condition.
sealed class TuyauMemoire : ITuyau
{
    readonly BlockingCollection<byte[]> entree;
    public TuyauMemoire Autre;
    int ferme;
    TuyauMemoire(BlockingCollection<byte[]> e) { entree = e; }

    public static (TuyauMemoire, TuyauMemoire) Paire()
    {
        var a = new TuyauMemoire(new BlockingCollection<byte[]>());
        var b = new TuyauMemoire(new BlockingCollection<byte[]>());
        a.Autre = b; b.Autre = a;
        return (a, b);
    }

    /// <summary>
    /// Cloning keeps later changes made by the sender out of what the receiver gets.
    /// </summary>
    public Task Envoyer(byte[] d) { if (ferme != 0) throw new ObjectDisposedException("tuyau"); try { Autre.entree.Add((byte[])d.Clone()); } catch (InvalidOperationException) { } return Task.CompletedTask; }
    public Task<byte[]> Recevoir() => Task.Run(() => { try { return entree.Take(); } catch (InvalidOperationException) { return null; } });
    public void Dispose() { if (Interlocked.Exchange(ref ferme, 1) == 0) { entree.CompleteAdding(); Autre.Dispose(); } }
}

static class Attendre
{
    public static void Que(Func<bool> condition, int ms = 30000)
    {
        var fin = DateTime.UtcNow.AddMilliseconds(ms);
        while (!condition()) { Assert.True(DateTime.UtcNow < fin, "délai dépassé"); Thread.Sleep(50); }
    }
}
