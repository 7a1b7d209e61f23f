/*
 * Defines XML serialization shapes for a TRX test run: the root with summary, definitions, lists
 * and results, and a unit test definition holding its test method. The `TestMethod` attribute
 * setters compute derived names during deserialization. Setting `codeBase` fills `AssemblyName`,
 * and setting `className` fills `NamespaceName` and `FixtureName`. `FullName` combines all three.
 */
using System;
using System.Xml.Serialization;
using Continua.Shared.Extensions;
using Continua.Shared.Utils;

namespace Continua.Modules.Builds.Actions.UnitTest.ParserHelpers
{
	[XmlRoot("TestRun")]
	public class TestRun
	{
		[XmlElement("ResultSummary")]
		public ResultSummary ResultSummary { get; set; }

		[XmlElement("TestDefinitions")]
		public TestDefinition TestDefinitions { get; set; }

		[XmlElement("TestLists")]
		public TestLists TestLists { get; set; }

		[XmlElement("Results")]
		public Results Results { get; set; }
	}

	public class UnitTest
	{
		[XmlAttribute("name")]
		public string Name;

		[XmlAttribute("id")]
		public Guid Id = Guid.Empty;

		[XmlAttribute("storage")]
		public string Storage;

		[XmlElement("TestMethod")]
		public TestMethod TestMethod;
	}

	public class TestMethod
	{
		[XmlAttribute("name")]
		public string Name;

		[XmlIgnore] private string _codeBase;

		[XmlAttribute("codeBase")]
		public string CodeBase
		{
			get { return _codeBase; }
			set
			{
				_codeBase = value;
				// `AssemblyName` is recomputed on every set as the file-name part of the code base
				// path.
				AssemblyName = PathUtilities.GetFileName(_codeBase);
			}
		}

		[XmlIgnore] private string _className;

		[XmlAttribute("className")]
		public string ClassName
		{
			get
			{
				return _className;
			}
			set
			{
				_className = value;
				// Anything after the first comma is dropped, so "Foo.Bar, MyAsm" becomes "Foo.Bar"
				// before the namespace split.
				var className = value.Split(',')[0].Trim();
				var namespaceName = className.SplitOnLastMatch(".",out var fixtureName);
				// When no fixture part comes back, the whole class name is the fixture and the
				// namespace becomes "(no namespace)".
				if (string.IsNullOrEmpty(fixtureName))
				{
					fixtureName = className;
					namespaceName = "(no namespace)";
				}
				this.NamespaceName = namespaceName;
				this.FixtureName = fixtureName;
			}
		}

		[XmlIgnore]
		public string AssemblyName { get; set; }

		[XmlIgnore]
		public string NamespaceName { get; set; }

		[XmlIgnore]
		public string FixtureName { get; set; }

		[XmlIgnore]
		public string FullName
		{
			// For example, AssemblyName "Tests.dll", namespace "A.B" and fixture "C" give
			// "Tests.A.B.C".
			get { return Alphaleonis.Win32.Filesystem.Path.GetFileNameWithoutExtension(AssemblyName) + "." + NamespaceName + "." + FixtureName; }
		}
	}
}
