/*
 * Listens on the "Log" and "EventLog" channels through StartThread from the base class, turning
 * each JSON message into a Log or EventHistory and inserting it with a repository; nothing is
 * received until Start is called.
 */
namespace alveLix.Services.Audit.Subscribers
{
    using Autofac;
    using Core.Data;
    using Core.Domain.Audit;
    using Newtonsoft.Json;

    public class AuditSubscribers : SubscribersBase
    {
        public AuditSubscribers()
        {

        }

        public void Start()
        {
            StartThread("Log", (channel, msg) => {

                var item = JsonConvert.DeserializeObject<Log>(msg);
                // Each message gets its own scope, so the resolved repository lives only for a
                // single insert and is disposed right after it.
                using (var scope = this.GetScope())
                {
                    var _logRepository = scope.Resolve<IRepository<Log>>();
                    _logRepository.Insert(item);
                }
            });

            StartThread("EventLog", (channel, msg) => {

                var item = JsonConvert.DeserializeObject<EventHistory>(msg);
                using (var scope = this.GetScope())
                {
                    var _logRepository = scope.Resolve<IRepository<EventHistory>>();
                    _logRepository.Insert(item);
                }
            });
        }
    }
}
