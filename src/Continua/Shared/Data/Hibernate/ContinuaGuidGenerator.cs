/*
 * Supplies entity identifiers to NHibernate: an entity that already has a non-empty Id keeps it,
 * and otherwise a random GUID is returned with its last six bytes overwritten from the clock.
 */
using Continua.Core.EntityInterfaces;
using NHibernate.Engine;
using NHibernate.Id;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Continua.Shared.Data.Hibernate
{
   public class ContinuaGuidGenerator : IIdentifierGenerator
   {
      /// <summary>
      /// Runs the synchronous generator; a cancelled token yields a cancelled task, and an
      /// exception comes back as a faulted task instead of being thrown.
      /// </summary>
      public Task<object> GenerateAsync(ISessionImplementor cache, object obj, CancellationToken cancellationToken)
      {
         if (cancellationToken.IsCancellationRequested)
         {
            return Task.FromCanceled<object>(cancellationToken);
         }

         try
         {
            return Task.FromResult<object>(this.Generate(cache, obj));
         }
         catch (Exception ex)
         {

            return Task.FromException<object>(ex);

         }
      }

      public object Generate(ISessionImplementor session, object obj)
      {
         if (obj is IEntity entity && entity.Id != Guid.Empty)
            return entity.Id;
         else
            return GenerateComb();
      }

      public static Guid GenerateComb()
      {
         byte[] binaryGuid = Guid.NewGuid().ToByteArray();

         DateTime epoch = new DateTime(1900, 1, 1);
         DateTime now = DateTime.Now;
         TimeSpan days = new TimeSpan(now.Ticks - epoch.Ticks);
         TimeSpan timeOfDay = now.TimeOfDay;
         byte[] daysArray = BitConverter.GetBytes(days.Days);
         // The time of day in milliseconds is scaled down by the divisor and cut to a whole long.
         byte[] millisecondsArray = BitConverter.GetBytes((long)(timeOfDay.TotalMilliseconds / 3.333333));

         // On a little-endian host, reversing puts the high byte first, so the copies take the low
         // two day-count bytes into GUID bytes 10–11 and the low four time bytes into 12–15.
         Array.Reverse(daysArray);
         Array.Reverse(millisecondsArray);

         Array.Copy(daysArray, daysArray.Length - 2, binaryGuid, binaryGuid.Length - 6, 2);
         Array.Copy(millisecondsArray, millisecondsArray.Length - 4, binaryGuid, binaryGuid.Length - 4, 4);

         return new Guid(binaryGuid);
      }
   }
}
