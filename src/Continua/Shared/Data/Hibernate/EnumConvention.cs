/*
 * Maps enum and nullable enum properties, using the property's own type as the custom type.
 */
using System;
using FluentNHibernate.Conventions;
using FluentNHibernate.Conventions.Inspections;
using FluentNHibernate.Conventions.Instances;

namespace Continua.Shared.Data.Hibernate
{
   public class EnumConvention : IUserTypeConvention
   {
      public void Accept(FluentNHibernate.Conventions.AcceptanceCriteria.IAcceptanceCriteria<FluentNHibernate.Conventions.Inspections.IPropertyInspector> criteria)
      {
         // && binds tighter than ||, so a property passes if it is an enum, or if it is Nullable<>
         // and its one type argument is an enum. Nullable<int> fails.
         criteria.Expect(x => x.Property.PropertyType.IsEnum || x.Property.PropertyType.IsGenericType && x.Property.PropertyType.GetGenericTypeDefinition() == typeof(System.Nullable<>) && x.Property.PropertyType.GetGenericArguments()[0].IsEnum);
      }

      public void Apply(IPropertyInstance target)
      {
         target.CustomType(target.Property.PropertyType);
      }
   }
}
