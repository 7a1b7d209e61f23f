using System;
using System.Runtime.Serialization;

namespace Continua.Stepping.Common
{
    /// <summary>
    /// Naming convention reflects the fact that this is used in most/all cases of the
    /// implied declaration due to lack of template library to access action-specific 
    /// properties.
    /// </summary>
    [DataContract]
    public class SurrogateAction : Action
    {
        /// <summary>
        /// Holds the plug-in name that GetPlugInName returns for this action.
        /// </summary>
        [DataMember(Order = 11)]
        public string DataContractName
        {
            get;
            set;
        }

        /// <summary>
        /// Each new surrogate gets a fresh Id.
        /// </summary>
        public SurrogateAction()
        {
            Id = Guid.NewGuid();        
        }

        /// <summary>
        /// Keeps the source action's Id, so a lookup by Id finds the surrogate in place of the
        /// original.
        /// </summary>
        public SurrogateAction(Action action)
        {
            DataContractName = action.GetPlugInName();

            Id = action.Id;

            Name = action.Name;

            NameEx = action.NameEx;

        }

        /// <summary>
        /// Creates a surrogate from a contract name and a display name alone; the Id is freshly
        /// generated.
        /// </summary>
        public SurrogateAction(string dataContract, string name)
        {
            Id = Guid.NewGuid();

            Name = name;
            DataContractName = dataContract;
        }

        public override string GetPlugInName()
        {
            return DataContractName;
        }

    }
}
