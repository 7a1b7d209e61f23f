// Stand-in for EldoS SecureBlackbox SSH (commercial): the event signatures its SSH client raises.
using SBSSHKeyStorage;

namespace SBSSHCommon
{
    public delegate void TSSHKeyValidateEvent(object Sender, TElSSHKey ServerKey, ref bool Validate);

    public delegate void TSSHAuthenticationFailedEvent(object Sender, int AuthenticationType);

    public delegate void TNotifyEvent(object Sender);
}
