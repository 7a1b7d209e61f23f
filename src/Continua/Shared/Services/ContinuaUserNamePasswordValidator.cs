/*
 * Supplies a user-name validator whose Validate returns without checking or throwing.
 */
using System.IdentityModel.Selectors;

namespace Continua.Shared.Services
{
    public class ContinuaUserNamePasswordValidator : UserNamePasswordValidator
    {
        public override void Validate(string userName, string password)
        {
            
        }
    }
}
