/*
 * Serializable summary of a step for logs: id, names, plug-in type name, child flag and a run id
 * that stays -1 unless the build-id constructor sets it.
 */
using System;
using System.Runtime.Serialization;

namespace Continua.Common.Stepping {

    [DataContract]
    public class LogAction {

        /// <summary>
        /// Copies from the action and takes TypeName from GetPlugInName, so a SurrogateAction
        /// contributes its stored contract name.
        /// </summary>
        public LogAction(Action action) {
            Id = action.Id;
            Name = action.Name;
            NameEx = action.NameEx;
            TypeName = action.GetPlugInName();
            HasChildren = action.HasChildren;
            RunId = -1;
        }

        public LogAction() {
            RunId = -1;
        }

        /// <summary>
        /// Named entries not built from an existing action get a fresh random Id.
        /// </summary>
        public LogAction( string typeName, string name ) : this() {
            Id = Guid.NewGuid();
            Name = name;
            TypeName = typeName;
        }

        public LogAction( string typeName, string name, int buildId )
            : this( typeName, name ) {
            RunId = buildId;
        }

        public LogAction(Guid id, string name)
            : this() {
            Id = id;
            Name = name;
        }

        [DataMember(Order = 1)]
        public Guid Id { get; set; }

        [DataMember(Order = 2)]
        public string Name { get; set; }

        [DataMember(Order = 3)]
        public string NameEx { get; set; }

        [DataMember(Order = 4)]
        public string TypeName { get; set; }

        [DataMember(Order = 5)]
        public bool HasChildren { get; set; }

        [DataMember(Order = 6)]
        public int RunId { get; set; } //BUILD ID

    }

}
