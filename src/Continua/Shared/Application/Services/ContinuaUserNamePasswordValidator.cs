/*
 * Custom user name and password validator that RegisterIP installs on TCP hosts.
 */
using System;
using System.IdentityModel.Selectors;

namespace Continua.Shared.Application.Services
{
  public class ContinuaUserNamePasswordValidator : UserNamePasswordValidator
  {
    public override void Validate(String userName, String password)
    {
    }
  }
}
