/*
 * Adds a settable Fixture string to everything inherited from the namespace-level summary entity.
 */
namespace Continua.Modules.Builds.UnitTests {
    public class UnitTestFixtureSummaryEntityBase : UnitTestNamespaceSummaryEntityBase {
        #region Public Properties

        /// <summary>
        /// Being virtual, subclasses may override its accessors.
        /// </summary>
        public virtual string Fixture {
            get;
            set;
        }
        #endregion Public Properties
    }

}
