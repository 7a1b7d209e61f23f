/*
 * Carries a request to shelve a unit test, identified by assembly, namespace and fixture, with its
 * scope, target, comment and build id.
 */
using System;
using System.Runtime.Serialization;
using Continua.DTO;
using Continua.Modules.Builds.Common.Enums;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    [DataContract]
    public class ShelveUnitTestDTO : DataTransferObject
    {
        public ShelveUnitTestDTO()
        {
        }

        /// <summary>
        /// Does not chain to the parameterless constructor. The three strings are positional in
        /// assembly, namespace, fixture order, so swapping them compiles but stores the wrong
        /// names; id may be null.
        /// </summary>
        public ShelveUnitTestDTO(Guid? id, string assemblyName, string testNamespace, string testFixture, ShelveScope shelveScope, ShelveFor shelveFor, string comment, int buildId)
        {
            Id = id;
            BuildId = buildId;
            ShelveScope = shelveScope;
            ShelveFor = shelveFor;
            Comment = comment;
            AssemblyName = assemblyName;
            Namespace = testNamespace;
            Fixture = testFixture;
        }

        /// <summary>
        /// Nullable, so a request built without an existing id can carry null here.
        /// </summary>
        [DataMember(Order = 1)]
        public Guid? Id { get; set; }

        [DataMember(Order = 2)]
        public ShelveFor ShelveFor { get; set; }

        [DataMember(Order = 3)]
        public ShelveScope ShelveScope { get; set; }

        [DataMember(Order = 4)]
        public string Comment { get; set; }

        [DataMember(Order = 5)]
        public string AssemblyName { get; set; }

        [DataMember(Order = 6)]
        public string Namespace { get; set; }

        [DataMember(Order = 7)]
        public string Fixture { get; set; }

        [DataMember(Order = 8)]
        public int BuildId { get; set; }
    }
}
