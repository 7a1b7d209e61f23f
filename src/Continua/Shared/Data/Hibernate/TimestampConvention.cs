/*
 * Fluent NHibernate convention that maps every DateTime and nullable DateTime property to the
 * "timestamp" custom type.
 */
using System;
using FluentNHibernate.Conventions;
using FluentNHibernate.Conventions.AcceptanceCriteria;
using FluentNHibernate.Conventions.Inspections;
using FluentNHibernate.Conventions.Instances;

namespace Continua.Shared.Data.Hibernate
{
    public class TimestampConvention : IPropertyConvention, IPropertyConventionAcceptance
    {
        public void Apply(IPropertyInstance instance)
        {
            instance.CustomType("timestamp");
        }

        public void Accept(IAcceptanceCriteria<IPropertyInspector> criteria)
        {
            // Nullable DateTime is listed separately because its PropertyType is
            // Nullable<DateTime>, not DateTime.
            criteria.Expect(x => x.Property.PropertyType == typeof(DateTime) ||
                                 x.Property.PropertyType == typeof(DateTime?));
        }
    }
}
