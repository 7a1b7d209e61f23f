using System.Reflection;

[assembly: AssemblyProduct( "Continua Builds" )]
[assembly: AssemblyCompany( "Continua" )]
[assembly: AssemblyCopyright( "Copyright © Continua 2011" )]
[assembly: AssemblyTitle( "Continua Builds Module" )]
[assembly: AssemblyDescription( "Contains components relating to managing builds of continuous integration projects" )]
[assembly: AssemblyVersion( "1.8.0.151" )]
[assembly: AssemblyFileVersion( "1.8.0.151" )]
[assembly: AssemblyInformationalVersion( "1.8.0.151" )]
