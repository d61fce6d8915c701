using System;
using System.CodeDom.Compiler;
using System.Reflection;
using System.Diagnostics.CodeAnalysis;

[GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.5.107.25444")]
[ExcludeFromCodeCoverage]
internal static class ThisAssembly
{
    internal const string AssemblyConfiguration = "release";

    internal const string AssemblyFileVersion = "2.16.31.56629";

    internal const string AssemblyInformationalVersion = "2.16.31+dd353b6a92";

    internal const string AssemblyName = "RENLAREL";

    internal const string AssemblyTitle = "RENLAREL";

    internal const string AssemblyVersion = "2.16.0.0";

    internal const string GitCommitId = "dd353b6a929723baa89749c6d3acac9ab17c8d3c";

    internal const bool IsPrerelease = false;

    internal const bool IsPublicRelease = true;

    internal const string RootNamespace = "RENLAREL";

    internal static readonly DateTime GitCommitDate = new DateTime(639071781230000000, DateTimeKind.Utc);
}
