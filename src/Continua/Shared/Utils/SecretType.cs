namespace Continua.Shared.Utils
{
    /// <summary>
    /// How ProcessArguments masks a secret value in its logged form: Full hides all of it,
    /// UrlPassword only the password of a URL; any other keeps the masked value the caller gives.
    /// </summary>
    public enum SecretType
    {
        None,
        Full,
        UrlPassword
    }
}
