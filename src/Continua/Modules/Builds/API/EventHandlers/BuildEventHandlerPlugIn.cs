using System;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.EventHandlers.Arguments;
using Continua.Modules.Builds.API.EventHandlers.Context;
using Continua.Modules.Builds.Enums;
using Continua.Shared.Extensions;

namespace Continua.Modules.Builds.API.EventHandlers
{
    /// <summary>
    /// Base of the build event handler plug-ins: each says which build events and results it
    /// handles and runs against them. By default a handler handles nothing, logs to the build,
    /// does not wait and does not fail the build on an error.
    /// </summary>
    [Serializable]
    public abstract class BuildEventHandlerPlugIn : IPlugIn
    {
        public abstract Result Execute(IBuildEventHandlerExecutionContext context, IBuildEventType buildEventType, IBuildEventArgs buildEventArgs);

        public virtual bool HandlesEvent(IBuildEventType buildEventType, IBuildEventArgs buildEventArgs)
        {
            return false;
        }

        public virtual bool HandlesResult(IBuildEventType buildEventType, IBuildEventArgs buildEventArgs)
        {
            return HandlesEvent(buildEventType, buildEventArgs);
        }

        /// <summary>
        /// True when the build waits for this handler's result before it goes on.
        /// </summary>
        public virtual bool CheckWaitForResult(IBuildEventType buildEventType, IBuildEventArgs buildEventArgs, Result currentStatus)
        {
            return false;
        }

        public virtual bool CheckLogBuildMessages(IBuildEventType buildEventType, IBuildEventArgs buildEventArgs)
        {
            return true;
        }

        public virtual bool CheckFailBuildOnError(IBuildEventType buildEventType, IBuildEventArgs buildEventArgs, Result result)
        {
            return false;
        }

        public virtual void Validate(IBuildEventHandlerExecutionContext context)
        {
        }

        public virtual void Loaded(bool deserialized)
        {
        }

        public virtual bool SetProtectedPropertyValue(string propertyName, string value)
        {
            return false;
        }

        public virtual bool GetEncryptedPropertyValue(string propertyName, out string value)
        {
            value = null;
            return false;
        }

        public bool GetProtectedPropertyValue(string propertyName, out string value)
        {
            if (GetEncryptedPropertyValue(propertyName, out string encryptedValue))
            {
                // A stored secret is never shown; any value reads back as a mask.
                value = string.IsNullOrEmpty(encryptedValue) ? string.Empty : "**********";
                return true;
            }
            value = null;
            return false;
        }

        public bool GetDecryptedPropertyValue(string propertyName, out string value)
        {
            if (GetEncryptedPropertyValue(propertyName, out string encryptedValue))
            {
                value = string.IsNullOrEmpty(encryptedValue) || !encryptedValue.TryDecrypt(out string decryptedValue, out string _) ? encryptedValue : decryptedValue;
                return true;
            }
            value = null;
            return false;
        }
    }
}
