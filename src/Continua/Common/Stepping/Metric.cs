/*
 * Plain numeric measurement with category, name, value and kind; it is not a data contract.
 */
using System;

namespace Continua.Common.Stepping {
	public class Metric {
		#region Constructors

		public Metric() { }

		/// <summary>
		/// Id becomes -1 and the kind Decimal when they are not given.
		/// </summary>
		public Metric( string category, string name, decimal value )
			: this( -1, category, name, value, MetricType.Decimal ) { }

		public Metric( string category, string name, decimal value, MetricType type ) 
			: this( -1, category, name, value, type ) { }

		public Metric( int id, string category, string name, decimal value, MetricType type ) {
			Id = id;
			Category = category;
			Name = name;
			Value = value;
			Type = type;
		}

		#endregion

		#region Public properties
		public int Id { get; set; }
		/// <summary>
		/// No constructor sets this; it stays Guid.Empty until assigned.
		/// </summary>
		public Guid ExecutionId { get; set; }
		public string Category { get; set; }
		public string Name { get; set; }		
		public decimal Value { get; set; }
		public MetricType Type { get; set; }
		#endregion
	}
}
