namespace Continua.Web
{
    /// <summary>
    /// The JSON an Ajax action returns in place of its result when it fails. ErrorOverride tells
    /// the client to show ErrorMessage as it stands instead of its general error text.
    /// </summary>
    public class AjaxError
    {
        public AjaxError()
        {
            IsError = true;
        }

        public AjaxError(string errorMessage) : this()
        {
            ErrorMessage = errorMessage;
        }

        public bool IsError { get; set; }

        public bool ErrorOverride { get; set; }

        public string ErrorMessage { get; set; }
    }
}
