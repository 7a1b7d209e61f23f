using Continua.Core.Entities;

namespace Continua.Membership
{
    public interface IUserManager
    {
        bool TryGetUserByUserName(string userName, out User user);
    }
}
