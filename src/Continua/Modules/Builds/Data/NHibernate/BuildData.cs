/*
 * Hands out and takes back sequential build numbers kept in a NextBuildNumber field. A
 * configuration's own counter is used first, and the project's counter only when the
 * configuration's value is null or negative. Both methods read with HQL queries on entity names
 * held in string fields and write with HQL bulk UPDATEs. They then call SaveChanges on the shared
 * database.
 */
using System;
using Continua.Modules.Builds.Data.NHibernate;
using Continua.Shared.Constants.Database;
using Continua.Shared.Data;
using Continua.Shared.Exceptions;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;
using NHibernate.SqlCommand;
using NHibernate.Transform;
using NHibernate.Type;

namespace Continua.Modules.Builds.Data.NHibernate
{
	public class BuildData : NHibernateData
	{
		/// <summary> Used in HQL strings instead of tables
		/// </summary>
		private string _fullNameOfBuildObject = "Continua.Modules.Builds.Build";
		/// <summary>
		/// Like the field above, these are entity names used in HQL text, not table names.
		/// </summary>
		private string _fullNameOfConfigurationObject = "Continua.Modules.Builds.Configuration";
		private string _fullNameOfProjectObject = "Continua.Core.Entities.Project";

		public BuildData(IDatabase database) : base(database)
		{
		}

		/// <summary>
		/// Returns the number to give the new build and stores that number plus one as the counter.
		/// A dailyBuildNumberResetNumber of -1 or less turns the daily reset off. Example: the
		/// configuration counter is 7 with no reset, so it returns 7 and stores 8.
		/// </summary>
		public int GetNextNumber(Guid configId, Guid projectId, int dailyBuildNumberResetNumber)
		{
			var nhDB = Database as IDatabaseNH;
			var now = DateTime.Now;
			var nextBuildNumberQueryString = "SELECT NextBuildNumber FROM " + _fullNameOfConfigurationObject
																			+ " WHERE Id = :configId";
			int? nextBuildNumberValue =  nhDB.CreateQuery(nextBuildNumberQueryString)
				.SetParameter("configId", configId)
				.UniqueResult<int?>();
			var shouldUpdateConfiguration = false;
			int result;

			// A non-negative configuration counter wins, so the project lookup and the project
			// update are both skipped.
			if (nextBuildNumberValue.HasValue && nextBuildNumberValue >= 0)
				goto ConfigurationFinder;

			nextBuildNumberQueryString = "SELECT NextBuildNumber FROM " + _fullNameOfProjectObject + " WHERE id = :projectId";

			nextBuildNumberValue = nhDB.CreateQuery(nextBuildNumberQueryString)

							.SetParameter("projectId", projectId)
							.UniqueResult<int?>();

			// The project counter is used only when it exists and is not negative. Otherwise
			// control falls through to the configuration path with the value still unusable.
			if (nextBuildNumberValue.HasValue == true && nextBuildNumberValue.Value >= 0)
			{
				// The date check runs only when the counter differs from the reset number.
				// Example: reset 1, counter 5, and the project's last build was yesterday in local
				// time, so the result is 1 and the stored counter becomes 2.
				if (dailyBuildNumberResetNumber > -1 && dailyBuildNumberResetNumber !=  nextBuildNumberValue.Value)
				{
					nextBuildNumberQueryString =
						$"SELECT Created FROM {_fullNameOfBuildObject} WHERE Configuration.Project.Id = :projectId ORDER BY Created DESC TAKE 1";
					DateTime? mostRecentBuildDate = nhDB.CreateQuery(nextBuildNumberQueryString)
						.SetParameter("projectId", projectId)
						.UniqueResult<DateTime?>();
					if (!mostRecentBuildDate.HasValue)
					{
						nextBuildNumberValue = dailyBuildNumberResetNumber;
					}
					else
					{
						DateTime mostRecentBuildLocalTime = mostRecentBuildDate.Value.ToLocalTime();
						// Dates are compared in local time, so the reset follows the server's
						// calendar day and not UTC.
						if (mostRecentBuildLocalTime.Day != now.Day || mostRecentBuildLocalTime.Month != now.Month || mostRecentBuildLocalTime.Year != now.Year)
						{
							nextBuildNumberValue = dailyBuildNumberResetNumber;
						}
					}
				}
				
				
				
				// The project counter is advanced here, and the configuration counter is left
				// untouched.
				nextBuildNumberQueryString = "UPDATE " + _fullNameOfProjectObject
												   + " SET NextBuildNumber = :buildNumber WHERE Id = :projectId";
					nhDB.CreateQuery(nextBuildNumberQueryString)
						.SetParameter("projectId", projectId)
						.SetParameter("buildNumber", nextBuildNumberValue + 1)
						.ExecuteUpdate();

				// Despite its name, a true flag makes the configuration branch below skip its
				// update.
				shouldUpdateConfiguration = true;
			}

			ConfigurationFinder:
			result = dailyBuildNumberResetNumber > -1 ? dailyBuildNumberResetNumber : 0;
			if (!shouldUpdateConfiguration)
			{
				// This catches a configuration counter that is null or negative and whose project
				// counter was also unusable.
				if (!nextBuildNumberValue.HasValue || nextBuildNumberValue.Value < 0)
					nextBuildNumberValue = result;
				if (dailyBuildNumberResetNumber > -1 && dailyBuildNumberResetNumber !=  nextBuildNumberValue.Value)
				{
					nextBuildNumberQueryString =
						$"SELECT Created FROM {_fullNameOfBuildObject} WHERE Configuration.Id = :configId  ORDER BY Created DESC TAKE 1";
					DateTime? mostRecentBuildDate = nhDB.CreateQuery(nextBuildNumberQueryString)
						.SetParameter("configId", configId)
						.UniqueResult<DateTime?>();
					if (!mostRecentBuildDate.HasValue)
					{
						nextBuildNumberValue = dailyBuildNumberResetNumber;
					}
					else
					{
						DateTime mostRecentBuildLocalTime = mostRecentBuildDate.Value.ToLocalTime();
						if (mostRecentBuildLocalTime.Day != now.Day || mostRecentBuildLocalTime.Month != now.Month || mostRecentBuildLocalTime.Year != now.Year)
						{
							nextBuildNumberValue = dailyBuildNumberResetNumber;
						}
					}
				}


				nextBuildNumberQueryString = "UPDATE " + _fullNameOfConfigurationObject
												   + " SET NextBuildNumber = :buildNumber WHERE Id = :configId";
				nhDB.CreateQuery(nextBuildNumberQueryString)
					.SetParameter("configId", configId)
					.SetParameter("buildNumber", nextBuildNumberValue + 1)
					.ExecuteUpdate();
			}
			Database?.SaveChanges();


			// nextBuildNumberValue is set on every path that reaches this line, so result is only
			// a guard here.
			return nextBuildNumberValue ?? result;

		}

		/// <summary>
		/// Undoes a GetNextNumber call only if the stored counter is still exactly
		/// currentBuildNumber + 1. Example: current 7 with stored 8 sets the counter back to 7 and
		/// returns true, while a stored 9 returns false. It uses the same
		/// configuration-then-project order as GetNextNumber.
		/// </summary>
		public bool DecrementBuildNumber(Guid configId, Guid projectId, int currentBuildNumber)
		{
			var nhDB = Database as IDatabaseNH;

			var nextBuildNumberQueryString = "SELECT NextBuildNumber FROM " + _fullNameOfConfigurationObject
										   + " WHERE Id = :configId";
			int? nextBuildNumberValue = nhDB.CreateQuery(nextBuildNumberQueryString)
				.SetParameter("configId", configId)
				.UniqueResult<int?>();
			if (nextBuildNumberValue.HasValue && nextBuildNumberValue >= 0)
				goto ConfigurationFinder;
			
			
			nextBuildNumberQueryString = "SELECT NextBuildNumber FROM " + _fullNameOfProjectObject + " WHERE id = :projectId";

			nextBuildNumberValue = nhDB.CreateQuery(nextBuildNumberQueryString)
				.SetParameter("projectId", projectId)
				.UniqueResult<int?>();

			
			
			// A project counter that is missing or negative was never handed out, so there is
			// nothing to decrement.
			if (nextBuildNumberValue.HasValue == false || nextBuildNumberValue.Value < 0)
			{
				// Can't decrement Build Number!! (Build number has never been used)
				return false;
			}

			if (nextBuildNumberValue.Value != currentBuildNumber + 1)
			{
				// Unable to decrement build number
				// Someone else used the Next Build Number
				return false;
			}

			nextBuildNumberQueryString = "UPDATE " + _fullNameOfProjectObject
										   + " SET NextBuildNumber = :buildNumber WHERE Id = :projectId";
			// The variable now holds the affected row count from ExecuteUpdate, not a build
			// number, and it is not read again.
			nextBuildNumberValue = nhDB.CreateQuery(nextBuildNumberQueryString)
				.SetParameter("projectId", projectId)
				.SetParameter("buildNumber", nextBuildNumberValue - 1)
				.ExecuteUpdate();

			// This skips the configuration update so that only the project counter is decremented.
			goto suppressDoubleDecrement;

			ConfigurationFinder:
			if (nextBuildNumberValue.Value != currentBuildNumber + 1)
			{
				// Unable to decrement build number
				// Someone else used the Next Build Number
				return false;
			}
			nextBuildNumberQueryString = "UPDATE " + _fullNameOfConfigurationObject
											   + " SET NextBuildNumber = :buildNumber WHERE Id = :configId";
				nhDB.CreateQuery(nextBuildNumberQueryString)
					.SetParameter("configId", configId)
					.SetParameter("buildNumber", nextBuildNumberValue - 1)
					.ExecuteUpdate();



			suppressDoubleDecrement:
			Database?.SaveChanges();

			return true;
		}
	}
}
