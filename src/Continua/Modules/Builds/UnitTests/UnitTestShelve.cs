using System;
using System.ComponentModel.DataAnnotations;
using Continua.Core.Entities;
using Continua.Modules.Builds.Common.Enums;
using Continua.Shared.Utils;

namespace Continua.Modules.Builds.UnitTests
{
	/// <summary>
	/// Denotes a single Unit Test Shelve.
	/// </summary>
	public class UnitTestShelve
	{
		/// <summary>
		/// Constructs a new instance of the class.
		/// </summary>
		public UnitTestShelve() { }

		/// <summary>
		/// Constructs a new instance of the class.
		/// </summary>
		/// <param name="project">The project of the test being shelved.</param>
		/// <param name="configuration">The configuration of the build the test was part of.</param>
		/// <param name="shelveFor">The type of shelve being performed.</param>
		/// <param name="shelvedBy">The user the test is being shelved by.</param>
		/// <param name="shelvedOn">The date that the test is being shelved.</param>
		/// <param name="comment">The comment of the unit test shelve.</param>
		public UnitTestShelve(Project project, Configuration configuration, ShelveFor shelveFor, User shelvedBy, DateTime shelvedOn, String comment)
		{
			// Shared base for all shelve kinds; ShelvedFor records which of the name fields and
			// which hash form apply.
			Project = project;
			Configuration = configuration;
			ShelvedBy = shelvedBy;
			ShelvedOn = shelvedOn;
			Comment = comment;
			ShelvedFor = shelveFor;
		}

		/// <summary>
		/// Constructs a new instance of the class.
		/// </summary>
		/// <param name="test">The test being shelved.</param>
		/// <param name="proj">The project of the test being shelved.</param>
		/// <param name="config">The configuration of the test being shelved.</param>
		/// <param name="shelveFor">The type of shelve being performed.</param>
		/// <param name="shelvedBy">The user that the test is being shelved by.</param>
		/// <param name="shelvedOn">The date that the test is being shelved.</param>
		/// <param name="comment">The comment of the unit test shelve.</param>
		public UnitTestShelve(UnitTestEntityBase test, Project proj, Configuration config, ShelveFor shelveFor, User shelvedBy, DateTime shelvedOn, String comment) : this(proj, config, shelveFor, shelvedBy, shelvedOn, comment)
		{
			// Test-level shelve: takes the test's own hash, so ItemHash matches TestHash for that
			// test and every name field is set.
			AssemblyName = test.AssemblyName;
			Namespace = test.Namespace;
			Fixture = test.Fixture;
			ItemHash = test.TestHash;
			TestName = test.Name;
		}

		/// <summary>
		/// Constructs a new instance of the class.
		/// </summary>
		/// <param name="fixture">The fixture of the test being shelved.</param>
		/// <param name="namespace">The namespace of the test being shelved.</param> 
		/// <param name="assemblyName">The assembly name of the test being shelved.</param>
		/// <param name="proj">The project of the test being shelved.</param>
		/// <param name="config">The configuration of the test being shelved.</param>
		/// <param name="shelveFor">The type of shelve being performed.</param>
		/// <param name="shelvedBy">The user that the test is being shelved by.</param>
		/// <param name="shelvedOn">The date that the test is being shelved.</param>
		/// <param name="comment">The comment of the unit test shelve.</param>
		public UnitTestShelve(String fixture, String @namespace, String assemblyName, Project proj, Configuration config, ShelveFor shelveFor, User shelvedBy, DateTime shelvedOn, String comment) : this(proj, config, shelveFor, shelvedBy, shelvedOn, comment)
		{
			// Fixture-level shelve: TestName stays null, and the hash covers assembly, namespace
			// and fixture in that order.
			AssemblyName = assemblyName;
			Namespace = @namespace;
			Fixture = fixture;
			// The argument order must stay as it is wherever this hash is matched, since a
			// different order can produce a different value.
			ItemHash = HashCodeGenerator.GetHashCode(assemblyName, @namespace, fixture);
			TestName = null;
		}

		/// <summary>
		/// Constructs a new instance of the class.
		/// </summary>
		/// <param name="namespace">The namespace of the test being shelved.</param> 
		/// <param name="assemblyName">The assembly name of the test being shelved.</param>
		/// <param name="proj">The project of the test being shelved.</param>
		/// <param name="config">The configuration of the test being shelved.</param>
		/// <param name="shelveFor">The type of shelve being performed.</param>
		/// <param name="shelvedBy">The user that the test is being shelved by.</param>
		/// <param name="shelvedOn">The date that the test is being shelved.</param>
		/// <param name="comment">The comment of the unit test shelve.</param>
		public UnitTestShelve(String @namespace, String assemblyName, Project proj, Configuration config, ShelveFor shelveFor, User shelvedBy, DateTime shelvedOn, String comment) : this(proj, config, shelveFor, shelvedBy, shelvedOn, comment)
		{
			// Namespace-level shelve: Fixture and TestName are null, and the hash covers only
			// assembly and namespace.
			AssemblyName = assemblyName;
			Namespace = @namespace;
			Fixture = null;
			ItemHash = HashCodeGenerator.GetHashCode(assemblyName, @namespace);
			TestName = null;
		}

		/// <summary>
		/// The unique ID of this shelve.
		/// </summary>
		public virtual Guid Id { get; set; }

		/// <summary>
		/// Gets or sets the project of the shelve.
		/// </summary>
		public virtual Project Project { get; set; }

		/// <summary>
		/// Gets or sets the configuration of the shelve.
		/// </summary>
		public virtual Configuration Configuration { get; set; }

		/// <summary>
		/// The assembly of the shelve.
		/// </summary>
		[StringLength(10240)]
		public virtual String AssemblyName { get; set; }

		/// <summary>
		/// The unit test namespace of the shelve.
		/// </summary>
		[StringLength(10240)]
		public virtual String Namespace { get; set; }

		/// <summary>
		/// The unit test fixture of the shelve.
		/// </summary>
		[StringLength(10240)]
		public virtual String Fixture { get; set; }

		/// <summary>
		/// The name of the shelve item.
		/// </summary>
		[StringLength(10240)]
		public virtual String TestName { get; set; }

		/// <summary>
		/// The shelve's unique hash relative to the shelve type.
		/// </summary>
		public virtual int? ItemHash { get; set; }

		/// <summary>
		/// The user that shelved the item.
		/// </summary>
		[Required]
		public virtual User ShelvedBy { get; set; }

		/// <summary>
		/// The time that the item was shelved.
		/// </summary>
		public virtual DateTime ShelvedOn { get; set; }

		/// <summary>
		/// The reason that the item has been marked as shelved
		/// </summary>
		[StringLength(10240)]
		public virtual String Comment { get; set; }

		/// <summary>
		/// The unit test shelve type.
		/// </summary>
		public virtual ShelveFor ShelvedFor { get; set; }
	}
}
