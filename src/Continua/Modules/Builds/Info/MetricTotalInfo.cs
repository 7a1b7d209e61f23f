/*
 * Holds one metric total (category, name, decimal value and metric type), built either from a
 * stored MetricTotalDTO or from raw values. AsDTO turns it back into a DTO for saving. Category,
 * Name and Type are fixed after construction, while Value and HasChanged remain settable.
 */
using Continua.Shared;
using Continua.Shared.Extensions;
using Continua.Shared.Metrics;
using System;

namespace Continua.Modules.Builds.Info
{
    /// <summary>
    /// Implementation of <see cref="IMetricTotalInfo"/>.
    /// </summary>
    public class MetricTotalInfo
        : IMetricTotalInfo, IMetricTotalInfoAsDTO
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MetricTotalInfo"/> class.
        /// </summary>
        public MetricTotalInfo(Common.Services.DataTransferObjects.MetricTotalDTO dto)
        {
            Category = dto.Category;
            Name = dto.Name;
            Value = dto.Value;
            Type = dto.Type.ConvertTo<MetricType>();
        }
        public MetricTotalInfo(string category, string name, decimal value, MetricType type)
        {
            Category = category;
            Name = name;
            Value = value;
            Type = type;
        }
        /// <summary>
        /// This dto if you need to save this object
        /// </summary>
        public Common.Services.DataTransferObjects.MetricTotalDTO AsDTO
        {
            // A new DTO is built on every read, so a changed Value shows up in the next AsDTO.
            // Edits to a returned DTO never flow back into this object.
            get { return new Common.Services.DataTransferObjects.MetricTotalDTO(Category, Name, Value, Type.ConvertTo<MetricType>()); }
        }
        /// <summary>
        /// Neither constructor sets this, so it starts false until a caller sets it.
        /// </summary>
        public bool HasChanged { get; set; }

        #region IMetricTotalInfo Members
        public string Category { get; }

        public string Name { get; }

        public decimal Value { get; set; }

        public MetricType Type { get; }
        #endregion
    }

    /// <summary>
    /// Exposes only the conversion to a saveable DTO, which MetricTotalInfo implements.
    /// </summary>
    public interface IMetricTotalInfoAsDTO
    {
        Common.Services.DataTransferObjects.MetricTotalDTO AsDTO { get; }
    }
}
