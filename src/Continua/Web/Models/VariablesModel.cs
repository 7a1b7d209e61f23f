using System.Collections.Generic;

namespace Continua.Web.Models
{
    /// <summary>
    /// One group of variables on a variables page, such as the application or environment ones;
    /// a read-only group cannot be edited there.
    /// </summary>
    public class VariablesModel
    {
        public VariablesModel(string name, bool readOnly, IEnumerable<VariableModel> variables)
        {
            Name = name;
            ReadOnly = readOnly;
            Variables = variables;
        }

        public string Name { get; }

        public bool ReadOnly { get; }

        public IEnumerable<VariableModel> Variables { get; }
    }
}
