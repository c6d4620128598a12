using System.Runtime.InteropServices;

namespace MineNex.Linux;

/// <summary>
/// Hands work to the GTK main thread: GTK and WebKit may only be called from the thread that runs
/// the main loop, and the bridge and timers complete on other threads.
/// </summary>
internal static class MainThread
{
    internal static unsafe void Post(Action action)
        => Native.g_idle_add((nint)(delegate* unmanaged<nint, int>)&Run, GCHandle.ToIntPtr(GCHandle.Alloc(action)));

    /// <summary>
    /// Runs the function on the GTK main thread and waits for its result, for a command whose
    /// answer depends on GTK; the function's exception is thrown here.
    /// </summary>
    internal static T Invoke<T>(Func<T> function)
    {
        var result = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(() =>
        {
            try
            {
                result.SetResult(function());
            }
            catch (Exception error)
            {
                result.SetException(error);
            }
        });
        return result.Task.GetAwaiter().GetResult();
    }

    [UnmanagedCallersOnly]
    private static int Run(nint data)
    {
        var handle = GCHandle.FromIntPtr(data);
        var action = (Action)handle.Target!;
        handle.Free();
        // An exception must not cross into native code, where it would end the process.
        try
        {
            action();
        }
        catch (Exception error)
        {
            Log.Error("main thread", error);
        }
        // Zero removes the idle source, so each action runs once.
        return 0;
    }
}
