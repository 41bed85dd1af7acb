/*
 * Declares creating a User, fetching one by id, and listing the last user connections.
 */
using alveLix.Core.Domain.Users;
using System.Collections.Generic;

namespace alveLix.Services.Users
{
    public interface IUserService
    {
        void CreateUser(User user);

        User GetUser(string userId);

        List<User> GetLastUserConnections();
    }
}
