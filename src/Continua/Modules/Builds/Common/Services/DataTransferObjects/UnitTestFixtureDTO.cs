/*
 * Fixture level of the test-result tree: a fixture name and its tests, with the list created empty
 * so callers can add to it directly.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Continua.DTO;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
  [DataContract]
  public class UnitTestFixtureDTO : DataTransferObject
  {
    public UnitTestFixtureDTO()
    {
      Tests = new List<UnitTestInfoDTO>();
    }

    [DataMember(Order = 1)]
    public string Fixture { get; set; }

    [DataMember(Order = 2)]
    public IList<UnitTestInfoDTO> Tests { get; set; }
  }
}
