using System;
using System.Threading;

namespace Hi.Parallels;

public static class LockUtil
{
    /// <summary>
    /// Enters the monitor of obj; disposing the result exits it.
    /// </summary>
    public static IDisposable Lock(object obj)
    {
        Monitor.Enter(obj);
        return new MonitorExit(obj);
    }

    private sealed class MonitorExit(object obj) : IDisposable
    {
        public void Dispose() => Monitor.Exit(obj);
    }
}
