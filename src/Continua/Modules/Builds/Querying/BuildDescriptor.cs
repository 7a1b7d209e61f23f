/*
 * Exposes a build to the querying layer as a descriptor whose named members are each wrapped in a
 * text, version, boolean, numeric or metrics descriptor. A build arrives either as a DTO with a
 * project slug and host URL, which also yields a view link, or as a domain build mapped to a DTO
 * together with its metrics. The parameterless and flag constructors leave no build, so every
 * member falls back to an empty or default value. When versionFormatOnly is set, GetMemberNames
 * lists only BuildNumber.
 */
using System;
using System.Collections.Generic;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Metrics;
using Continua.Querying.Descriptors;
using Continua.Shared;


namespace Continua.Modules.Builds.Querying
{
    public class BuildDescriptor : Descriptor
    {
        private BuildDTO _build;
        private bool versionFormatOnly;
        private string _viewUrl;

        public BuildDescriptor()
        {
            
        }

        public BuildDescriptor(bool versionFormatOnly)
        {
            this.versionFormatOnly = versionFormatOnly;
        }

        public BuildDescriptor(BuildDTO build, string projectSlug, string hostUrl)
        {
            _build = build;
            _viewUrl = string.Format("{0}/{1}/ci/builds/view/{2}", hostUrl, projectSlug, _build.Id);
        }

        public BuildDescriptor(Build build)
        {
            _build = Mapping<Build, BuildDTO>.Map(build);
            // Metrics are mapped on their own and replace whatever the first mapping put in the
            // DTO's Metrics.
            _build.Metrics = Mapping<MetricTotal, MetricTotalDTO>.Map(build.Metrics);
        }

        public override bool TryGetMember(string name, out IDescriptor descriptor)
        {
            descriptor = null;
            // Matching ignores case, so "BuildNumber" and "buildnumber" both resolve. An unknown
            // name returns false with a null descriptor.
            switch (name.ToLower())
            {
                case "id":
                    descriptor = new TextDescriptor((_build != null) ? _build.Id.ToString() : string.Empty);
                    return true;

                case "version":
                    descriptor = new VersionTypeDescriptor((_build != null) ? _build.Version : string.Empty);
                    return true;

                case "startedby":
                    descriptor = new TextDescriptor((_build != null && _build.StartedBy != null) ? _build.StartedBy.UserName : string.Empty);
                    return true;

                case "isfeaturebranchbuild":
                    descriptor = new BooleanDescriptor((_build != null) && _build.IsFeatureBranchBuild);
                    return true;
            
                case "buildnumber":
                    descriptor = new NumericDescriptor((decimal)((_build != null) ? _build.BuildNumber : 0));
                    return true;

                case "metrics":
                    // With no build, design-time metrics stand in so the member still resolves.
                    descriptor = _build != null ? (IDescriptor)new MetricsDescriptor(_build.Metrics) : MetricsDescriptor.CreateForDesignTime();
                    return true;

                case "hasnewchanges":
                    descriptor = new BooleanDescriptor((_build != null) && _build.HasNewChanges);
                    return true;

                case "linkurl":
                    descriptor = new TextDescriptor((_build != null) ? _viewUrl : string.Empty);
                    return true;
            }

            return false;
        }

        public override object GetValue()
        {
            return _build.Id;
        }

        public override IEnumerable<string> GetMemberNames()
        {
            if (versionFormatOnly)
            {
                return new[] { "BuildNumber" };
            }
            return new[] { "Id", "Version", "StartedBy", "IsFeatureBranchBuild", "BuildNumber", "Metrics", "HasNewChanges", "LinkUrl" };
        }
    }
}
