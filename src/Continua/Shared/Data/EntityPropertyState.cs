/*
 * Holds one property's name with its original and current values; all three are set only by the
 * constructor, because the setters are private.
 */
using System;

namespace Continua.Shared.Data
{
   public class EntityPropertyState
   {
      public EntityPropertyState(string propertyName, Object originalValue, Object currentValue)
      {
         PropertyName = propertyName;
         OriginalValue = originalValue;
         CurrentValue = currentValue;
      }

      public String PropertyName { get; private set; }
      public Object OriginalValue { get; private set; }
      public Object CurrentValue { get; private set; }
   }
}
