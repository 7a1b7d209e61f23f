namespace Continua.Common.Enums {

    /// <summary>
    /// Indicates the type of unit with which to measure expiry.
    /// </summary>
    public enum MessageExpiryUnitType {

        /// <summary>
        /// The value is measured in days.
        /// </summary>
        Days,

        /// <summary>
        /// The value is measured in weeks.
        /// </summary>
        Weeks,

        /// <summary>
        /// The value is measured in months.
        /// </summary>
        Months
    }
}
