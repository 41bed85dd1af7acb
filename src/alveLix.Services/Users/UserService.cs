/*
 * Creates and reads auction users, with the cache placed in front of the repository. CreateUser
 * rejects a duplicate user code, assigns an id and alias, writes the user to the cache and
 * publishes it on "User". It inserts into the repository only when no subscriber received the
 * message. The read methods try the cache first and fill it from the repository on a miss.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using alveLix.Core.Data;
using alveLix.Core.Domain.Users;
using alveLix.Core.Helper;
using alveLix.Services.Auctions;
using alveLix.Services.Cache;

namespace alveLix.Services.Users
{
    public class UserService : IUserService
    {

        private readonly IRepository<User> _userRepository;
        private readonly IAuctionService _auctionService;
        private readonly ICacheService _cacheService;

        public UserService(IRepository<User> userRepository,
            IAuctionService auctionService,
            ICacheService cacheService
            )
        {
            _userRepository = userRepository;
            _auctionService = auctionService;
            _cacheService = cacheService;
        }
        #region User

        public virtual void CreateUser(User user)
        {

            if (user == null)
                throw new ArgumentException("No data available");

            // The duplicate check ignores case, so "abc" and "ABC" clash within the same auction.
            // A clash throws a plain Exception, not an ArgumentException.
            if (_auctionService.GetAllUsers(user.AuctionId.ToString()).Where(c => c.UserCode.Equals(user.UserCode, StringComparison.InvariantCultureIgnoreCase)).Count() > 0)
                throw new Exception("UserCode already exists on this auction");

            user.Id = Guid.NewGuid();
            // The alias comes from the count of this auction's users in the same company plus one.
            // For example, two existing users of that company give CommonHelper.GetUserAlias(3).
            user.Alias = SetUserAlias(user);
            user.CreatedBy = user.UpdatedBy = "System";
            user.CreatedOnUtc = user.UpdatedOnUtc = System.DateTime.UtcNow;

            // Stores the user keyed by its Id property and indexes it under the user-code and
            // company-code hashes.
            _cacheService.Set(user, new List<string> { "hash:user:id>usercode", "hash:user:id>companycode" }, new List<string> { user.UserCode, user.CompanyCode }, "Id");
            // When at least one client receives the message, the repository insert is left to
            // UserSubscribers. This keeps the row from being written twice.
            var numberOfClients = _cacheService.PublishMessage("User", user);
            if (numberOfClients == 0)
                _userRepository.Insert(user);

        }

        private string SetUserAlias(User user)
        {
            var list = _auctionService.GetAllUsers(user.AuctionId.ToString());
            var count = list.Where(c => c.CompanyCode.Equals(user.CompanyCode, StringComparison.InvariantCultureIgnoreCase)).Count();
            return CommonHelper.GetUserAlias(count + 1);
        }



        public virtual User GetUser(string userId)
        {
            // An empty id throws ArgumentNullException, and an id that is not a Guid throws
            // ArgumentException, before the cache is read.
            if (string.IsNullOrEmpty(userId))
                throw new ArgumentNullException("UserId parameter could not be null");

            Guid lookupGuid;
            if (!Guid.TryParse(userId, out lookupGuid))
                throw new ArgumentException("Couldn't parse the guid", "lookupGuid");

            var user = _cacheService.Get<User>(userId);
            if (user == null)
            {
                // On a cache miss, the repository row is cached so the next read hits the cache. A
                // null result is not cached.
                user = _userRepository.GetById(lookupGuid);
                if (user != null)
                    _cacheService.Set(user);
            }

            return user;
        }

        public virtual List<User> GetLastUserConnections()
        {

            // The repository is queried only when the cache holds no users at all. If it holds one
            // to four, only those are returned.
            var list = _cacheService.GetAll<User>().OrderByDescending(c => c.CreatedOnUtc).Take(5).ToList();
            if (list.Count() == 0)
            {
                list = _userRepository.TableNoTracking.OrderByDescending(c => c.CreatedOnUtc).Take(5).ToList();
                if (list.Count() > 0)
                    _cacheService.SetAll(list);
            }

            return list;
        }
        #endregion


    }
}
