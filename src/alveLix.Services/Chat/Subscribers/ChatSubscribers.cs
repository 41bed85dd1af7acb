/*
 * Persists chat messages that arrive on the "Chat" channel. Start registers a handler through
 * SubscribersBase.StartThread. The handler deserializes each message into ChatHistory and inserts
 * it through a repository resolved from a new scope.
 */
using Autofac;
using Newtonsoft.Json;
using alveLix.Core.Data;
using alveLix.Core.Domain.Chat;

namespace alveLix.Services.Chat.Subscribers
{
    public class ChatSubscribers : SubscribersBase
    {
        public ChatSubscribers()
        {
            
        }

        public void Start()
        {
            StartThread("Chat", (channel, msg) =>
            {

                var chat = JsonConvert.DeserializeObject<ChatHistory>(msg);
                // A new scope is made per message, and the using block disposes it once the insert
                // returns.
                using (var scope = GetScope())
                {
                    var _chatRepository = scope.Resolve<IRepository<ChatHistory>>();
                    _chatRepository.Insert(chat);
                }
            });
        }


    }
}
