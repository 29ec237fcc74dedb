/*
 * Gives random and counter-based tests that decide whether a log line is written. Sample passes
 * about one call in everyN, Percent passes roughly the given share of calls, and EveryN passes
 * when counter is a multiple of interval.
 */
using System;

namespace ZalmeTro.Guest.Logging;

/// <summary>
/// Sistema de muestreo de logs para reducir spam en Release
/// </summary>
public static class LogSampler
{
    /// <summary>
    /// One Random per thread, since Random is not safe to share across threads.
    /// </summary>
    [ThreadStatic] private static Random? _threadRandom;
    
    private static Random ThreadRandom => _threadRandom ??= new Random(Environment.CurrentManagedThreadId ^ Environment.TickCount);
    
    public static bool Sample(int everyN)
    {
        if (everyN <= 1) return true;
        return ThreadRandom.Next(everyN) == 0;
    }
    
    public static bool Percent(int percentage)
    {
        if (percentage <= 0) return false;
        if (percentage >= 100) return true;
        return ThreadRandom.Next(100) < percentage;
    }
    
    public static bool EveryN(int counter, int interval)
    {
        if (interval <= 1) return true;
        return counter % interval == 0;
    }
}
