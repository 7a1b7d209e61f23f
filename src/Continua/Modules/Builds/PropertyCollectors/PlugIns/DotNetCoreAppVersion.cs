/*
 * Lists the .NET Core app runtime versions as enum members. Each member carries a Description
 * attribute holding its version string and a PropertyCollectorIdAttribute holding its own GUID.
 * The integer values run consecutively from 0 to 24. They follow the order of the members, which
 * rises by version from 1.0.0-rc2 to the 2.2 group.
 */
using Continua.Shared.PropertyCollectors;
using System;
using System.ComponentModel;

namespace Continua.Modules.Builds.PropertyCollectors.PlugIns
{
    public enum DotNetCoreAppVersion
    {
        /// <summary>
        /// All has neither attribute, so reading a Description or an id from it finds nothing.
        /// Being 0, it is also what default(DotNetCoreAppVersion) yields.
        /// </summary>
        All = 0,
        /// <summary>
        /// Default has an id but no Description. Members with a version string therefore start at
        /// value 2.
        /// </summary>
        [PropertyCollectorIdAttribute("620efaa6-79f7-4aa1-971c-368cda7e7eaa")]
        Default = 1,

        // Version 1
        [Description("1.0.0-rc2-3002702")]
        [PropertyCollectorIdAttribute("820bf9a2-56aa-471a-a5f9-fc216efa31ee")]
        DotNetCore_1_0_0_rc2_3002702 = 2,

        [Description("1.0.0")]
        [PropertyCollectorIdAttribute("822b644f-06d4-4361-a6dd-2be32bfd4b62")]
        DotNetCore_1_0_0 = 3,

        [Description("1.0.1")]
        [PropertyCollectorIdAttribute("12186567-1b1d-494f-8a4a-15fff4b40e9b")]
        DotNetCore_1_0_1 = 4,

        [Description("1.0.3")]
        [PropertyCollectorIdAttribute("20424e8d-cd1c-42f8-add1-539ad8c334bd")]
        DotNetCore_1_0_3 = 5,

        [Description("1.0.4")]
        [PropertyCollectorIdAttribute("3b806d83-0478-4782-aabf-a5827014a16c")]
        DotNetCore_1_0_4 = 6,

        [Description("1.0.5")]
        [PropertyCollectorIdAttribute("0b6ed36d-634a-4291-83b5-76ed0eb648c0")]
        DotNetCore_1_0_5 = 7,

        [Description("1.1.0")]
        [PropertyCollectorIdAttribute("8cf9b8d2-d104-4fea-a3d5-32c32fc3b0ed")]
        DotNetCore_1_1_0 = 8,

        [Description("1.1.1")]
        [PropertyCollectorIdAttribute("6f5e6a01-96f2-4287-8188-65d8f9bdb83c")]
        DotNetCore_1_1_1 = 9,

        [Description("1.1.2")]
        [PropertyCollectorIdAttribute("07038a90-d267-4d67-b5d6-317dd6c43d1d")]
        DotNetCore_1_1_2 = 10,

        // Version 2
        [Description("2.0.0")]
        [PropertyCollectorIdAttribute("2d7cb6f0-34db-4da1-9296-f39e1c27ce1f")]
        DotNetCore_2_0_0 = 11,

        /// <summary>
        /// Patch numbers skip (2.0.1, 2.0.2 and 2.0.4 are absent) while the integer values stay
        /// consecutive. The numeric value only gives list position and cannot be turned back into a
        /// version.
        /// </summary>
        [Description("2.0.3")]
        [PropertyCollectorIdAttribute("b23c0d83-3fde-4499-9bd9-c48bf00dfa05")]
        DotNetCore_2_0_3 = 12,

        [Description("2.0.5")]
        [PropertyCollectorIdAttribute("1164a497-f9ca-4d85-938a-71aea4759d66")]
        DotNetCore_2_0_5 = 13,

        [Description("2.0.6")]
        [PropertyCollectorIdAttribute("fff15eca-2c62-483c-8335-ce32753b9303")]
        DotNetCore_2_0_6 = 14,

        [Description("2.0.7")]
        [PropertyCollectorIdAttribute("516991e3-67df-4384-a87f-faeae230e357")]
        DotNetCore_2_0_7 = 15,

        [Description("2.0.9")]
        [PropertyCollectorIdAttribute("54aef092-7718-4468-96d4-5a04c02c1371")]
        DotNetCore_2_0_9 = 16,

        // Version 2.1
        [Description("2.1.2")]
        [PropertyCollectorIdAttribute("6ce59b71-372c-4276-92c0-244d2dba2a91")]
        DotNetCore_2_1_2 = 17,

        /// <summary>
        /// The servicing pre-release is placed just before the 2.1.3 release it precedes. Its
        /// member name swaps the hyphens of the description for underscores, since C# identifiers
        /// cannot contain hyphens.
        /// </summary>
        [Description("2.1.3-servicing-26724-03")]
        [PropertyCollectorIdAttribute("0f040de4-1ff2-409e-9bb3-671d05a6df4c")]
        DotNetCore_2_1_3_servicing_26724_03 = 18,

        [Description("2.1.3")]
        [PropertyCollectorIdAttribute("212d1745-5a72-46fd-873e-b33d6bca3576")]
        DotNetCore_2_1_3 = 19,

        [Description("2.1.4")]
        [PropertyCollectorIdAttribute("44a20bf6-b4f1-40eb-9681-b03fb495fa1c")]
        DotNetCore_2_1_4 = 20,

        [Description("2.1.5")]
        [PropertyCollectorIdAttribute("d52e6bab-b399-47db-902b-939e3ebb39f8")]
        DotNetCore_2_1_5 = 21,

        [Description("2.1.6")]
        [PropertyCollectorIdAttribute("938bc0a2-d1c9-45bb-bd7c-458fa8e85865")]
        DotNetCore_2_1_6 = 22,

        /// <summary>
        /// Appending a version means taking the next integer and a new GUID. Existing values and
        /// ids stay unchanged.
        /// </summary>
        [Description("2.1.7")]
        [PropertyCollectorIdAttribute("be0c409a-b1b8-4bc9-9be7-f50aec3e3c44")]
        DotNetCore_2_1_7 = 23,

        // Version 2.2
        [Description("2.2.0")]
        [PropertyCollectorIdAttribute("74c49edc-4c49-4726-a22e-5ae0e89c1ddf")]
        DotNetCore_2_2_2 = 24,
    }
}
