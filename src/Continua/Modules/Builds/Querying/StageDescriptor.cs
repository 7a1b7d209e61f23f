/*
 * Exposes a build stage to the query system as a descriptor with two members, `Name` and
 * `Metrics`. When no stage is given, as with the parameterless constructor, it answers with
 * design-time placeholders instead of failing.
 */
using System.Collections.Generic;
using Continua.Querying.Descriptors;

namespace Continua.Modules.Builds.Querying
{
    public class StageDescriptor : Descriptor
    {
        private Stage _stage;

        public StageDescriptor() {}

        public StageDescriptor(Stage stage)
        {
            _stage = stage;
        }

        /// <summary>
        /// Member names are matched without regard to case, so "NAME" and "name" both resolve.
        /// Unknown names return false with a null descriptor.
        /// </summary>
        public override bool TryGetMember(string name, out IDescriptor descriptor)
        {
            switch (name.ToLowerInvariant())
            {
                // Without a stage, the name resolves to an empty text descriptor rather than null.
                case "name":
                    string value;
                    if (_stage != null)
                        value = _stage.Name;
                    else
                        value = string.Empty;

                    descriptor = new TextDescriptor(value);
                    return true;
                // Without a stage, design-time metrics are returned, so queries can be explored
                // with no real stage behind them.
                case "metrics":
                    if (_stage == null)
                        descriptor = MetricsDescriptor.CreateForDesignTime();
                    else
                        descriptor = new MetricsDescriptor(_stage);
                    return true;
            }
            descriptor = null;
            return false;
        }

        /// <summary>
        /// Unlike `TryGetMember`, this gives null rather than an empty string when there is no
        /// stage.
        /// </summary>
        public override object GetValue()
        {
            if (_stage != null)
                return _stage.Name;
            return null;
        }

        public override IEnumerable<string> GetMemberNames()
        {
            return new[] { "Name", "Metrics" };
        }
    }
}
