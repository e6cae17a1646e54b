/*
 * The authorization that the host applications hand the worker. It is not to be had here, so the
 * worker stays unauthorized: Authorized is false and Unseal gives no key. No setting opens it.
 */
namespace BigConvWorker;

internal static class WorkerAuth
{
    /// <summary>호스트가 인증한 워커인가. 여기서는 늘 false.</summary>
    public static bool Authorized => false;

    /// <summary>봉인된 값을 푼다. 인증이 없으니 늘 null.</summary>
    public static byte[]? Unseal(string name) => null;
}
