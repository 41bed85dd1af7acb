// Stand-in for ServiceStack's ServiceStack.Net30.Collections.Concurrent (not served here): the dictionary alveLix uses, over the framework's own.
namespace ServiceStack.Net30.Collections.Concurrent
{
    public class ConcurrentDictionary<TKey, TValue> : System.Collections.Concurrent.ConcurrentDictionary<TKey, TValue>
    {
    }
}
