/*
 * Maps every DateTime and nullable DateTime property with the custom type "datetime2". Accept
 * limits the convention to those two property types, and Apply sets the type on each property that
 * passes.
 */
using FluentNHibernate.Conventions;
using FluentNHibernate.Conventions.AcceptanceCriteria;
using FluentNHibernate.Conventions.Instances;
using System;

namespace Continua.Shared.Data.Hibernate
{

   public class DateTime2Convention : IPropertyConvention, IPropertyConventionAcceptance
   {
      public void Apply(IPropertyInstance instance)
      {
         instance.CustomType("datetime2");
      }

      public void Accept(FluentNHibernate.Conventions.AcceptanceCriteria.IAcceptanceCriteria<FluentNHibernate.Conventions.Inspections.IPropertyInspector> criteria)
      {
         criteria.Expect(x => x.Property.PropertyType == typeof(DateTime) || x.Property.PropertyType == typeof(DateTime?));
      }
   }
}
