/*
 * Parses the command line into source, transform and destination paths plus a verbose flag, and
 * checks them before any transform runs. The constructor rejects fewer than three arguments.
 * Validate is called separately afterwards and rejects blank paths or a missing source or
 * transform file, throwing TransformException in each case.
 */
using Alphaleonis.Win32.Filesystem;

namespace Continua.Transforms
{
    public class Arguments
    {
        public Arguments(string[] args)
        {
            // Arguments beyond the fourth are accepted but ignored. With no arguments at all, the
            // message says Nothing specified instead of showing an empty list.
            if (args.Length < 3)
            {
                throw new TransformException(
                    $"Invalid arguments \"{(args.Length == 0 ? "Nothing specified" : string.Join(",", args))}\". Must provide at least 3 arguments.");
            }

            Source = args[0];
            TransformFile = args[1];
            Destination = args[2];
            // Set only when exactly four arguments are given and the fourth is the lowercase
            // string v, so five arguments or V leave it false.
            Verbose = args.Length == 4 && args[3] == "v";
        }

        public void Validate()
        {
            if (string.IsNullOrWhiteSpace(Source))
            {
                throw new TransformException("Source file name has not been provided");
            }

            if (string.IsNullOrWhiteSpace(TransformFile))
            {
                throw new TransformException("Transform file name has not been provided");
            }

            if (string.IsNullOrWhiteSpace(Destination))
            {
                throw new TransformException("Destination file name has not been provided");
            }

            if (!File.Exists(Source))
            {
                throw new TransformException($"Source file does not exist : {Source}");
            }

            if (!File.Exists(TransformFile))
            {
                throw new TransformException($"Transform file does not exist : {TransformFile}");
            }
        }

        public string Source { get; set; }
        public string TransformFile { get; set; }
        public string Destination { get; set; }
        public bool Verbose { get; set; }
    }
}
