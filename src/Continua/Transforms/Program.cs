/*
 * Command-line entry point that applies an XML document transform to a source XML file and saves
 * the result to the destination path. Arguments are parsed and validated first. Then the transform
 * text is read whole and the source is loaded into an XmlDocument, which Apply changes in place.
 * The outcome is reported on the console and through the process exit code: 0 on success, 2 when
 * the transform cannot load a type, and 1 for a failed apply or any thrown exception.
 */
using System;
using System.IO;
using System.Xml;
using Alphaleonis.Win32.Filesystem;
using Microsoft.Web.XmlTransform;

namespace Continua.Transforms
{
    public class Program
    {
        private static void Main(string[] args)
        {
            try
            {
                var arguments = new Arguments(args);
                arguments.Validate();

                string transformBody;

                using (var reader = new StreamReader(arguments.TransformFile))
                {
                    transformBody = reader.ReadToEnd();
                }

                // A blank transform file stops here. ArgumentException is not a
                // TransformException, so the general handler below prints its full ToString,
                // including the stack trace.
                if (string.IsNullOrWhiteSpace(transformBody))
                {
                    throw new ArgumentException("Transform file is empty");
                }

                var xmlDocument = new XmlDocument();
                xmlDocument.Load(arguments.Source);

                var logger = new TransformLogger(arguments.Verbose);

                XmlTransformation transformation;

                try
                {
                    // False tells the library that the first argument is transform text rather
                    // than a file path, which matches the string read above.
                    transformation = new XmlTransformation(transformBody, false, logger);
                }
                // unfortunately the XmlTransformer does not respond well when element locators or transforms denote an unknown class
                // stop the console output with a useful message
                catch (TypeLoadException typeLoadException)
                {
                    Environment.ExitCode = 2;
                    Console.WriteLine("Error loading transform : {0}", typeLoadException.Message);
                    return;
                }

                if (!transformation.Apply(xmlDocument))
                {
                    Environment.ExitCode = 1;
                    Console.WriteLine("Transform failed.");
                    return;
                }

                // GetDirectoryName returns an empty string for a bare file name such as
                // out.config, so nothing is created and the file is saved relative to the current
                // directory.
                var directory = Alphaleonis.Win32.Filesystem.Path.GetDirectoryName(arguments.Destination);
                if (!string.IsNullOrEmpty(directory))
                {
                    Alphaleonis.Win32.Filesystem.Directory.CreateDirectory(directory);
                }

                xmlDocument.Save(arguments.Destination);

                Environment.ExitCode = 0; // success
                Console.WriteLine("Transform completed OK. ");
            }
            catch (TransformException ex)
            {
                Console.WriteLine("An unexpected error occurred:");
                Console.WriteLine(ex.Message);
                Environment.ExitCode = 1; // defined problem transforming the file
            }
            catch (Exception ex)
            {
                Console.WriteLine("An unexpected error occurred:");
                Console.WriteLine(ex.ToString());
                Environment.ExitCode = 1; // undefined error transforming the file
            }
        }
    }
}
