using System;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Repositories;
using YamlDotNet.RepresentationModel;
using System.Linq;

namespace Continua.Modules.Builds.ImportExport.Import
{
    /// <summary>
    /// Disabled time import entity
    /// </summary>
    public class ImportedDisabledTime : ImportedEntity
    {
        /// <summary>Initializes a new instance of the <see cref="ImportedDisabledTime"/> class.</summary>
        public ImportedDisabledTime()
        {
            // Defaults come from a new RepositoryDisabledTime, including its from and to times.
            SetDefaults();
        }

        /// <summary>Initializes a new instance of the <see cref="ImportedDisabledTime"/> class.</summary>
        /// <param name="disabledDays">The disabled days of the week</param>
        /// <param name="fromTime">The starting time each day to disable the repository</param>
        /// <param name="toTime">The time to disable the repository each day until</param>
        public ImportedDisabledTime(string disabledDays, DateTime fromTime, DateTime toTime)
        {
            DisabledDays = disabledDays;
            FromTime = fromTime;
            ToTime = toTime;
        }

        /// <summary>Initializes a new instance of the <see cref="ImportedDisabledTime"/> class.</summary>
        /// <param name="disabledTimeNode">The disabled time node.</param>
        /// <param name="importedDocument">import document</param>
        public ImportedDisabledTime(YamlMappingNode disabledTimeNode, ImportedDocument importedDocument) : this()
        {
            ImportedDocument = importedDocument;
            Load(disabledTimeNode);
        }

        private void SetDefaults()
        {
            var rdt = new RepositoryDisabledTime();
            // The disabled days are stored as the enum name, so the string must name a
            // RepositoryDisabledDays value when mapped back.
            DisabledDays = Enum.GetName(typeof(RepositoryDisabledDays), rdt.DisabledDays);
            FromTime = rdt.FromTime;
            ToTime = rdt.ToTime;
        }

        /// <summary>Loads the specified node.</summary>
        /// <param name="disabledTimeNode">The disabled time node.</param>
        public override void Load(YamlMappingNode disabledTimeNode)
        {
            base.Load(disabledTimeNode);

            // An empty node keeps the default days and times, with no error raised.
            if ((disabledTimeNode == null) || (!disabledTimeNode.Children.Any()))
            {
                return;
            }

            foreach (var child in disabledTimeNode.Children)
            {
                // Determine which property is being loaded to decide whether  the child's value should be read as a Scalar or Mapping node type
                if (child.Key.NodeType == YamlNodeType.Scalar)
                {
                    var key = child.Key as YamlScalarNode;
                    if (key != null)
                    {
                        switch (key.Value.ToLower())
                        {
                            case "disableddays":
                                DisabledDays = child.Value.ToStringValue();
                                break;
                            case "fromtime":
                                // Both times are read as UTC, so a value written without a zone is
                                // taken as UTC rather than local time.
                                FromTime = child.Value.ToDateTimeValue(DateTimeKind.Utc);
                                break;
                            case "totime":
                                ToTime = child.Value.ToDateTimeValue(DateTimeKind.Utc);
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>Gets or sets the disabled days of the week.</summary>
        public string DisabledDays { get; set; }

        /// <summary>Gets or sets the starting time each day to disable the repository.</summary>
        public DateTime FromTime { get; set; }

        /// <summary>Gets or sets the time to disable the repository each day until.</summary>
        public DateTime ToTime { get; set; }
    }
}
