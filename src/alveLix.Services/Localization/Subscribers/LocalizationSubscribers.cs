/*
 * Decodes each JSON message from the "Resource" channel into a locale string and saves it,
 * updating the stored row that has the same Id or inserting a new one.
 */
using alveLix.Core.Domain.Localization;
using alveLix.Core.Data;
using Autofac;
using Newtonsoft.Json;

namespace alveLix.Services.Localization.Subscribers
{
    public class LocalizationSubscribers: SubscribersBase
    {
        public LocalizationSubscribers()
        {
        }

        public void Start()
        {
            StartThread("Resource", (channel, msg) =>
            {
                var resource = JsonConvert.DeserializeObject<alveLix.Core.Domain.Localization.ResourceLocaleString>(msg);
                // Each message gets its own scope, so the repository is resolved fresh and the
                // scope is disposed once that message is handled.
                using (var scope = GetScope())
                {
                    var repo = scope.Resolve<IRepository<ResourceLocaleString>>();
                    // An Id lookup decides between updating and inserting.
                    if (repo.GetById(resource.Id) != null)
                        repo.Update(resource);
                    else
                        repo.Insert(resource);
                }
            });
        }
    }
}
