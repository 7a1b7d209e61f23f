/*
 * Parses import file text as YAML and wraps the root mapping of its first document in an
 * ImportedDocument. Failures never escape: each caught exception or non-mapping root adds one
 * prefixed message to the out list and the method returns null. A caller should check the
 * messages, or the null result, before using the document.
 */
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.Interfaces;
using Continua.Modules.Builds.Variables;
using Continua.Shared.Variables;
using System;
using System.Collections.Generic;
using System.IO;
using Continua.Core.EntityInterfaces;
using Continua.Modules.Builds.ImportExport.Import;
using Continua.Modules.Builds.Issues;
using Continua.Modules.Builds.Repositories;
using Continua.Shared.Expressions;
using Continua.Shared.Exceptions;
using Continua.Shared.Logging;
using YamlDotNet.RepresentationModel;

namespace Continua.Modules.Builds.ImportExport.Import
{
    public class ImportFileParser
    {
        public ImportFileParser()
        {
        }

        public static ImportedDocument Parse(string fileContent, out IList<string> messages)
        {
            messages = new List<string>();
            ImportedDocument doc = null;

            try
            {
                StringReader reader = new StringReader(fileContent);

                var ys = new YamlStream();
                ys.Load(reader);
                
                // Only the first YAML document is read and any later ones are ignored; empty input
                // has no documents, so indexing throws and ends in the Unexpected Error branch.
                if (!(ys.Documents[0].RootNode is YamlMappingNode mapping))
                {
                    messages.Add("Import Error: Document format is an invalid.");
                    return doc;
                }

                doc = new ImportedDocument(mapping);
            }
            catch (ImportException ex)
            {
                // ImportException is caught before the general handler so it gets the Import Error
                // prefix; every other failure, such as a YAML syntax error from Load, is reported
                // as Unexpected Error.
                messages.Add("Import Error: " + ex.Message);
            }
            catch (Exception ex)
            {
                messages.Add("Unexpected Error: " + ex.Message);
            }

            return doc;
        }
    }
}
