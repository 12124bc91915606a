using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// The log of every TSA response (Helper.GetTSAResponsesLogPath()), one CSV line each. Lines are
/// buffered and reach the file when 100 wait, at an Append 30 seconds after the last write, or on
/// FlushPending.
/// </summary>
public static class TSAResponseLog
{
    private static readonly object _sync = new object();
    private static readonly List<string> _pending = new List<string>();
    private static DateTime _lastWriteUtc = DateTime.UtcNow;
    private const int _flushAfterLines = 100;
    private static readonly TimeSpan _flushAfterTime = TimeSpan.FromSeconds(30);

    public static void Append(string csvLine)
    {
        lock (_sync)
        {
            _pending.Add(csvLine);
            if (_pending.Count >= _flushAfterLines || (DateTime.UtcNow - _lastWriteUtc) >= _flushAfterTime)
                Flush();
        }
    }

    public static void FlushPending()
    {
        lock (_sync)
        {
            Flush();
        }
    }

    private static void Flush()
    {
        if (_pending.Count > 0)
        {
            File.AppendAllText(Helper.MapPath(Helper.GetTSAResponsesLogPath()), string.Join(Environment.NewLine, _pending) + Environment.NewLine);
            _pending.Clear();
        }
        _lastWriteUtc = DateTime.UtcNow;
    }
}
