using System;
using System.Xml;

namespace pfXML
{
	class Program
	{
		static void Main(string[] args)
		{
			// Validate a command line argument
			if (args.Length != 1)
			{
				Console.WriteLine("Must specify the XML document to pretty format.");
				Environment.Exit(1);
			}

			string xmlDocument = args[0];
			// Load the specified data file
			XmlDocument doc = new XmlDocument();
			// Null resolver stops the load from fetching external DTDs or entities, so a document
			// referencing remote resources is read without network access.
			doc.XmlResolver = null;
			try
			{
				doc.Load(xmlDocument);
			}
			catch (Exception ex)
			{
				Console.WriteLine("Couldn't load the XML document. " + ex.Message);
				Environment.Exit(1);
			}
			// Resave XML document with standardized format
			XmlTextWriter writer = new XmlTextWriter(xmlDocument, null);
			writer.Formatting = Formatting.Indented;
			try
			{
				doc.WriteTo(writer);
			}
			finally
			{
				writer.Close();
			}
		}
	}
}
