/*
 * Wraps a named mutex whose first creator holds the single-instance claim; TryAcquire only checks
 * whether the name was newly created and never waits on or owns it, so the claim lasts while the
 * handle stays open.
 */
using System.Threading;

namespace ClaudeWatch.App;

/// <summary>
/// 名前付きミューテックスによる単一インスタンスの保証。
/// </summary>
public sealed class SingleInstanceGuard : IDisposable
{
    private readonly Mutex _mutex;

    private SingleInstanceGuard(Mutex mutex)
    {
        _mutex = mutex;
    }

    /// <summary>名前付きミューテックスを取得する。既に存在する（他が起動中）場合は false を返し、guard は null。</summary>
    public static bool TryAcquire(string name, out SingleInstanceGuard? guard)
    {
        var mutex = new Mutex(false, name, out var createdNew);
        if (!createdNew)
        {
            // The losing handle is closed at once, so only the running copy keeps the name alive.
            mutex.Dispose();
            guard = null;
            return false;
        }
        guard = new SingleInstanceGuard(mutex);
        return true;
    }

    public void Dispose() => _mutex.Dispose();
}
