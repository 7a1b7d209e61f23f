/*
 * Namespace level of the test-result tree, between assembly and fixture, with the fixture list
 * created empty.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Continua.DTO;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
  [DataContract]
  public class UnitTestNamespaceDTO : DataTransferObject
  {
    public UnitTestNamespaceDTO()
    {
      Fixtures = new List<UnitTestFixtureDTO>();
    }

    [DataMember(Order = 1)]
    public string Namespace { get; set; }

    [DataMember(Order = 2)]
    public IList<UnitTestFixtureDTO> Fixtures { get; set; }
  }
}
