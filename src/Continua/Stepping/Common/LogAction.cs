/*
 * Serializable summary of an action for logs: its id, names, plug-in type name, whether it has
 * children, and a run id.
 */
using System;
using System.Runtime.Serialization;

namespace Continua.Stepping.Common
{
    [DataContract]
    public class LogAction
    {
        /// <summary>
        /// RunId -1 marks that no run id was given; every constructor except the build-id one
        /// leaves it at -1.
        /// </summary>
        public LogAction()
        {
            this.RunId = -1;
        }

        public LogAction(string typeName, string name)
            : this()
        {
            // Only these name-based overloads generate a new id; the Guid overload uses the given
            // id and the Action overload copies the action's.
            this.Id = Guid.NewGuid();
            this.Name = name;
            this.TypeName = typeName;
        }

        public LogAction(string typeName, string name, int buildId)
            : this(typeName, name)
        {
            this.RunId = buildId;
        }

        /// <summary>
        /// Does not chain to the parameterless constructor, so it sets RunId itself. TypeName comes
        /// from GetPlugInName, not from the class name directly.
        /// </summary>
        public LogAction(Action action)
        {
            this.Id = action.Id;
            this.Name = action.Name;
            this.NameEx = action.NameEx;
            this.TypeName = action.GetPlugInName();
            this.HasChildren = action.HasChildren;
            this.RunId = -1;
        }

        public LogAction(Guid id, string name)
            : this()
        {
            this.Id = id;
            this.Name = name;
        }

        [DataMember(Order = 1)] public Guid Id { get; set; }
        [DataMember(Order = 2)] public string Name { get; set; }
        [DataMember(Order = 3)] public string NameEx { get; set; }
        [DataMember(Order = 4)] public string TypeName { get; set; }
        [DataMember(Order = 5)] public bool HasChildren { get; set; }
        [DataMember(Order = 6)] public int RunId { get; set; }
    }
}
