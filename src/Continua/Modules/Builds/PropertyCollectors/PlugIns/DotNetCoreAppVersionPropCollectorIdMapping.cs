namespace Continua.Modules.Builds.PropertyCollectors.PlugIns

{
    public static class DotNetCoreAppVersionPropCollectorIdMapping
    {
        /// <summary>
        /// The import related ids
        /// </summary>
        public static string GetID(string version)
        {
            // A C# switch on a string compares ordinally. A null version falls through to the
            // default branch and returns null instead of throwing.
            switch (version)
            {
                // Default is a literal name, not a version number, and it matches only with this
                // exact capitalisation.
                case @"Default":
                    return "620efaa6-79f7-4aa1-971c-368cda7e7eaa";
                // Pre-release labels must be written out in full: 1.0.0-rc2-3002702 matches, but
                // 1.0.0-rc2 does not.
                case @"1.0.0-rc2-3002702":
                    return "820bf9a2-56aa-471a-a5f9-fc216efa31ee";
                case @"1.0.0":
                    return "822b644f-06d4-4361-a6dd-2be32bfd4b62";
                case @"1.0.1":
                    return "12186567-1b1d-494f-8a4a-15fff4b40e9b";
                case @"1.0.3":
                    return "20424e8d-cd1c-42f8-add1-539ad8c334bd";
                case @"1.0.4":
                    return "3b806d83-0478-4782-aabf-a5827014a16c";
                case @"1.0.5":
                    return "0b6ed36d-634a-4291-83b5-76ed0eb648c0";
                case @"1.1.0":
                    return "8cf9b8d2-d104-4fea-a3d5-32c32fc3b0ed";
                case @"1.1.1":
                    return "6f5e6a01-96f2-4287-8188-65d8f9bdb83c";
                case @"1.1.2":
                    return "07038a90-d267-4d67-b5d6-317dd6c43d1d";
                case @"2.0.0":
                    return "2d7cb6f0-34db-4da1-9296-f39e1c27ce1f";
                case @"2.0.3":
                    return "b23c0d83-3fde-4499-9bd9-c48bf00dfa05";
                case @"2.0.5":
                    return "1164a497-f9ca-4d85-938a-71aea4759d66";
                case @"2.0.6":
                    return "fff15eca-2c62-483c-8335-ce32753b9303";
                case @"2.0.7":
                    return "516991e3-67df-4384-a87f-faeae230e357";
                case @"2.0.9":
                    return "54aef092-7718-4468-96d4-5a04c02c1371";
                case @"2.1.2":
                    return "6ce59b71-372c-4276-92c0-244d2dba2a91";
                // The servicing build and the 2.1.3 release are separate keys with different ids.
                // The suffix therefore has to be present or absent exactly as it is in the
                // caller's version string.
                case @"2.1.3-servicing-26724-03":
                    return "0f040de4-1ff2-409e-9bb3-671d05a6df4c";
                case @"2.1.3":
                    return "212d1745-5a72-46fd-873e-b33d6bca3576";
                case @"2.1.4":
                    return "44a20bf6-b4f1-40eb-9681-b03fb495fa1c";
                case @"2.1.5":
                    return "d52e6bab-b399-47db-902b-939e3ebb39f8";
                case @"2.1.6":
                    return "938bc0a2-d1c9-45bb-bd7c-458fa8e85865";
                case @"2.1.7":
                    return "be0c409a-b1b8-4bc9-9be7-f50aec3e3c44";
                case @"2.2.0":
                    return "74c49edc-4c49-4726-a22e-5ae0e89c1ddf";
                // Unlisted versions, such as 1.0.2 or 2.2.1, return null, so callers must check
                // for null rather than rely on an exception.
                default:
                    return null;
            }
        }
    }
}
