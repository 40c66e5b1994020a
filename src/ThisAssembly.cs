using System.Reflection;
using System.Diagnostics;

[System.CodeDom.Compiler.GeneratedCodeAttribute("ThisAssembly.Constants", "15.0.0.0")]
[System.Diagnostics.DebuggerNonUserCodeAttribute]
[System.Runtime.CompilerServices.CompilerGenerated]
internal sealed partial class ThisAssembly {
    /// <summary>
    /// The assembly version (i.e. 1.0.0.0)
    /// </summary>
internal const string AssemblyVersion = "8.0.0.0";
    /// <summary>
    /// The full version.
    /// </summary>
internal const string AssemblyFileVersion = "12.0.1096.29994";
    /// <summary>
    /// The full version + NuGet suffix (for NuGet projects).
    /// </summary>
internal const string AssemblyInformationalVersion = "12.0.1096+g2a7580c268";
    /// <summary>
    /// The assembly name.
    /// </summary>
internal const string AssemblyName = "AdvMessageAction";
    /// <summary>
    /// The full public key.
    /// </summary>
internal const string PublicKey = "0024000004800000940000000602000000240000525341310004000001000100c72952f47baa66be9b32452af2c956a150bdb4834be980961103e80eea66a078580ea39010d925562e2c4ad6ea3e420b7a37b1f7e81e6c30ba62aa51fd9b8b4d463bb26d8c40b297b9bdb57539c7ace9933a807c44d32b46f1c2e4decaca98f229f2d09743a0c4d2f4b0f183b7dfca701f5b0f9f6092ac3d7b93c247e27a58a5";
    /// <summary>
    /// The public key token.
    /// </summary>
internal const string PublicKeyToken = "3420a39adc2862cd";
    /// <summary>
    /// The assembly configuration (i.e. Debug, Release).
    /// </summary>
internal const string AssemblyConfiguration = "Release";
    /// <summary>
    /// The root namespace of the project.
    /// </summary>
internal const string RootNamespace = "PrivilegeManager.AdvMessageAction";

    private ThisAssembly() { }
}
