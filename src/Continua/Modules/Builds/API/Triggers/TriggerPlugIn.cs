using System;
using Continua.API.PlugIns;
using Continua.Modules.Builds.Enums;
using Continua.Shared.Extensions;

namespace Continua.Modules.Builds.API.Triggers
{
    /// <summary>
    /// Base of the trigger plug-ins: each has a name, a description and says whether it is checked
    /// on its own thread. Triggers that fire on a schedule also implement IExecutableTriggerPlugin.
    /// </summary>
    [Serializable]
    public abstract class TriggerPlugIn : IPlugIn
    {
        public abstract string Name { get; }

        public abstract bool ExecuteAsynchronously { get; }

        public abstract string GetDescription(ITriggerDescriptionContext context);

        /// <summary>
        /// How the changesets of a triggered build are associated with it.
        /// </summary>
        public virtual BuildChangesetAssociationOptions ChangesetAssociation { get; set; }

        /// <summary>
        /// When the trigger itself says when it last fired, that time; null to use the time it ran.
        /// </summary>
        public virtual DateTime? CorrectedLastTriggeredTime => null;

        /// <summary>
        /// True when the stored last-triggered time should be cleared, as after a schedule change.
        /// </summary>
        public virtual bool ShouldResetLastTriggered => false;

        public virtual void UpdateLastTriggered(DateTime? lastTriggered)
        {
        }

        public virtual bool Validate()
        {
            return true;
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
