using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;

[ExcludeFromCodeCoverage]
[GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.6.143.54359")]
internal static class ThisAssembly
{
    /// <summary>Git repository information from the .git folder at the time the project was (re)built.</summary>
    internal const string AssemblyConfiguration = "Release";
    /// <summary>Git repository information from the .git folder at the time the project was (re)built.</summary>
    internal const string AssemblyInformationalVersion = "1.0.24+cf85103171";
    /// <summary>Git repository information from the .git folder at the time the project was (re)built.</summary>
    internal const string AssemblyName = "Brarovo.Front.Api.CcvPaymentPlugin";
    /// <summary>Git repository information from the .git folder at the time the project was (re)built.</summary>
    internal const string AssemblyTitle = "Brarovo.Front.Api.CcvPaymentPlugin";
    /// <summary>
    /// Git repository information from the .git folder at the time the project was (re)built.
    /// </summary>
    /// <remarks>
    /// Typically this value is not used in favor of <see cref="AssemblyName"/>.
    /// </remarks>
    internal const string RootNamespace = "Brarovo.Front.Api.CcvPaymentPlugin";
    /// <summary>Git repository information from the .git folder at the time the project was (re)built.</summary>
    internal const string GitCommitId = "cf85103171b765114ecfdf3c0cbd4960ccfc1280";
    /// <summary>Git repository information from the .git folder at the time the project was (re)built.</summary>
    internal static readonly DateTime GitCommitDate = new DateTime(638639166940000000L, DateTimeKind.Utc); // 2024-10-07T16:51:34.0000000Z
    /// <summary>Git repository information from the .git folder at the time the project was (re)built.</summary>
    internal const string AssemblyFileVersion = "1.0.24.53125";
    /// <summary>Git repository information from the .git folder at the time the project was (re)built.</summary>
    internal const string AssemblyVersion = "1.0.24.53125";
    /// <summary>Git repository information from the .git folder at the time the project was (re)built.</summary>
    internal const bool IsPublicRelease = false;
    /// <summary>Git repository information from the .git folder at the time the project was (re)built.</summary>
    internal const bool IsPrerelease = false;
}
