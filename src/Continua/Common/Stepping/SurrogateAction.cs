/*
 * Action that stores another action's plug-in name, id and names, and reports that stored name as
 * its own plug-in name.
 */
using System;
using Continua.API.PlugIns;
using System.Runtime.Serialization;

namespace Continua.Common.Stepping {

	[DataContract]
	public class SurrogateAction : Action {

		[DataMember(Order = 11)]
		public string DataContractName { get; set; }

		public SurrogateAction() {
            Id = Guid.NewGuid();
        }

		/// <summary>
		/// Enabled is true from the base constructor, and Next is not copied.
		/// </summary>
		public SurrogateAction( Action action ) {
			DataContractName = action.GetPlugInName();
			Id = action.Id;
			Name = action.Name;
			NameEx = action.NameEx;
		}

		public SurrogateAction( string dataContract, string name ) {
			Id = Guid.NewGuid();
			Name = name;
			DataContractName = dataContract;
        }

		public override string GetPlugInName() {
			return this.DataContractName;
		}

	}

}
