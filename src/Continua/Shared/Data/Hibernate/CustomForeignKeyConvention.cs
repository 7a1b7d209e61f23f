/*
 * Names each foreign key column as the property name plus "Id", falling back to the type name when
 * no property is given.
 */
using FluentNHibernate;
using FluentNHibernate.Conventions;
using System;

namespace Continua.Shared.Data.Hibernate
{
   public class CustomForeignKeyConvention : ForeignKeyConvention
   {
      protected override string GetKeyName(Member property, Type type)
      {
         if (property == null)
            return type.Name + "Id";
         else
            return property.Name + "Id";
      }
   }
}
