namespace Continua.Stepping {
    public class VariableValueInfo {
        public string Value { get; set; }
        /// <summary>
        /// Defaults to false like any unset bool, while Value starts null.
        /// </summary>
        public bool SkipIfNotDefined { get; set; }
    }
}
