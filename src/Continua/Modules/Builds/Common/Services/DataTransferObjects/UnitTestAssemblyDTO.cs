/*
 * Assembly level of the unit-test result tree: an assembly name and its namespaces, with the list
 * created empty rather than null.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Continua.DTO;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
  [DataContract]
  public class UnitTestAssemblyDTO : DataTransferObject
  {
    public UnitTestAssemblyDTO()
    {
      Namespaces = new List<UnitTestNamespaceDTO>();
    }

    [DataMember(Order = 1)]
    public string AssemblyName { get; set; }

    [DataMember(Order = 2)]
    public IList<UnitTestNamespaceDTO> Namespaces { get; set; }
  }
}
