/*
 * Root of the unit-test result tree: assemblies hold namespaces, then fixtures, then per-test
 * entries. The assembly list starts empty.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Continua.DTO;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
  [DataContract]
  public class UnitTestResultsDTO : DataTransferObject
  {
    public UnitTestResultsDTO()
    {
      Assemblies = new List<UnitTestAssemblyDTO>();
    }

    [DataMember(Order = 1)]
    public IList<UnitTestAssemblyDTO> Assemblies { get; set; }
  }
}
