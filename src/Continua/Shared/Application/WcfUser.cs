/*
 * Holds a user name fixed at construction and exposes it read-only through IWcfUser.
 */
using Continua.Shared.Application.Services;
using System.Security.Principal;

namespace Continua.Shared.Application
{
  public class WcfUser : IWcfUser
  {
    readonly string _userName;
    public WcfUser(string userName)
    {
      _userName = userName;
    }

    public string UserName
    {
      get { return _userName; }
    }
  }
}
