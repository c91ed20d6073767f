// Stand-in for the maker's framework (ObvaRen.Genesis.Framework), which cannot be had here.
// The message bus is not rebuilt: ServiceClient keeps what was sent, for its caller to read,
// and answers a new T.
using System.Collections.Concurrent;

namespace ObvaRen.Genesis.Framework.Infrastructure
{
    public interface IServiceClient
    {
        T SendToExchange<T>(string exchange, object message, SecurityContext context) where T : new();
        T SendToQueue<T>(string queue, object message, SecurityContext context) where T : new();
    }

    public class ServiceClient : IServiceClient
    {
        public ConcurrentQueue<(string Destination, object Message)> Sent { get; } = new();

        public T SendToExchange<T>(string exchange, object message, SecurityContext context) where T : new()
        {
            Sent.Enqueue((exchange, message));
            return new T();
        }

        public T SendToQueue<T>(string queue, object message, SecurityContext context) where T : new()
        {
            Sent.Enqueue((queue, message));
            return new T();
        }
    }
}
