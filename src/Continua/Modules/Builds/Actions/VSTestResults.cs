/*
 * Holds a .trx path, a listed flag and pass, fail, skip counts.
 */
namespace Continua.Modules.Builds.Actions
{
	internal class VSTestResults
	{
		public string TRXOutputFile = "";
		public bool OutputFileListed;
		public int Passed;
		public int Failed;
		public int Skipped;
	}
}
