/*
 * Persists users that arrive on the "User" channel, which UserService.CreateUser publishes to.
 * Each message is deserialized into a User and inserted through a repository resolved from a new
 * scope that is disposed after the insert.
 */
using Autofac;
using Newtonsoft.Json;
using alveLix.Core.Data;
using alveLix.Core.Domain.Users;

namespace alveLix.Services.Users.Subscribers
{
    public class UserSubscribers : SubscribersBase
    {
        public UserSubscribers()
        {
            
        }

        public void Start()
        {
            StartThread("User", (channel, msg) =>
            {

                var user = JsonConvert.DeserializeObject<User>(msg);
                using (var scope = GetScope())
                {
                    var _userRepository = scope.Resolve<IRepository<User>>();
                    _userRepository.Insert(user);
                }
            });
        }
    }
}
