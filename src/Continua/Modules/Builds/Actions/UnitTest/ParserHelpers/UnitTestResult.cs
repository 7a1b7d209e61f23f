/*
 * Maps one TRX `UnitTestResult` element for XML serialization. The `outcome` and `duration`
 * attributes pass through string properties that parse into the typed `Outcome` and `Duration`
 * fields. `Test` and `TestList` are not read from XML.
 */
using System;
using System.Xml.Serialization;
using Continua.Shared;

namespace Continua.Modules.Builds.Actions.UnitTest.ParserHelpers
{
	public class UnitTestResult
	{
		[XmlAttribute("testName")]
		public string TestName;

		[XmlAttribute("outcome")]
		public string OutcomeRaw
		{
			get
			{
				return Outcome.ToString();
			}
			set
			{
				// `Enum.Parse` is case-sensitive here, so the attribute text must match a
				// `TrxResultOutcome` member name exactly, or it throws.
				Outcome = (TrxResultOutcome)Enum.Parse(typeof(TrxResultOutcome),value);
			}
		}

		[XmlIgnore]
		public TrxResultOutcome Outcome;

		[XmlAttribute("duration")]
		public string DurationRaw
		{
			get
			{
				return Duration.ToString();
			}
			set
			{
				// Expects TimeSpan text such as "00:00:01.5000000"; malformed text throws
				// `FormatException`.
				Duration = TimeSpan.Parse(value);
			}
		}

		[XmlIgnore]
		public TimeSpan Duration;

		[XmlIgnore]
		public UnitTest Test { get; set; }

		[XmlIgnore]
		public TestList TestList { get; set; }

		[XmlElement("Output")]
		public Output Output { get; set; }

		[XmlElement("InnerResults")]
		public Results InnerResults { get; set; }

		[XmlAttribute("testId")]
		public Guid TestId = Guid.Empty;

		/// <summary>
		/// When the attribute is absent, both times default to `Constants.MinSqlDateTimeUtc`.
		/// </summary>
		[XmlAttribute("startTime")]
		public DateTime StartTime = Constants.MinSqlDateTimeUtc;

		[XmlAttribute("endTime")]
		public DateTime EndTime = Constants.MinSqlDateTimeUtc;

		[XmlAttribute("testType")]
		public Guid TestType = Guid.Empty;

		[XmlAttribute("testListId")]
		public Guid TestListId = Guid.Empty;
	}
}
