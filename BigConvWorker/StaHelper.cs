/*
 * Runs an action on a thread of its own in a single-threaded apartment, as Windows Shell calls
 * want, and waits for it. Where the platform has no apartments the thread runs without one.
 */
namespace BigConvWorker.Converters;

internal static class StaHelper
{
    public static void Run(Action action)
    {
        Exception? error = null;
        var thread = new Thread(() =>
        {
            try { action(); }
            catch (Exception ex) { error = ex; }
        });
        try { thread.SetApartmentState(ApartmentState.STA); }
        catch (PlatformNotSupportedException) { }
        thread.Start();
        thread.Join();
        if (error != null) throw error;
    }
}
