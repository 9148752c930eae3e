/*
 * Constants describing the Windows App SDK release and runtime packages, plus a module initializer
 * that runs the dynamic-dependency bootstrapper when the assembly loads. AccessWindowsAppSDK
 * passes Release.MajorMinor and the version tag to Bootstrap.TryInitialize, with
 * Runtime.Version.UInt64 as the minimum version. This puts the framework package in place before
 * App uses AppNotificationManager.
 */
namespace Microsoft.WindowsAppSDK { internal class Release
{
    internal const ushort Major = 2;
    internal const ushort Minor = 5;
    internal const ushort Patch = 1;
    internal const System.UInt32 MajorMinor = 131077;
    internal const string Channel = "stable";
    internal const string VersionTag = "";
    internal const string VersionShortTag = "";
    internal const string FormattedVersionTag = "";
    internal const string FormattedVersionShortTag = "";
}}
namespace Microsoft.WindowsAppSDK.Runtime { internal class Identity
{
    internal const string Publisher = "CN=Microsoft Corporation, O=Microsoft Corporation, L=Redmond, S=Washington, C=US";
    internal const string PublisherId = "8wekyb3d8bbwe";
} internal class Version
{
    internal const ushort Major = 2;
    internal const ushort Minor = 5;
    internal const ushort Build = 1;
    internal const ushort Revision = 0;
    internal const System.UInt64 UInt64 = 562971428323328;
    internal const string DotQuadString = "2.5.1.0";
} }
namespace Microsoft.WindowsAppSDK.Runtime.Packages { internal class Framework
{
    internal const string PackageFamilyName = "Microsoft.WindowsAppRuntime.2_8wekyb3d8bbwe";
} internal class Main
{
    internal const string PackageFamilyName = "MicrosoftCorporationII.WinAppRuntime.Main.2_8wekyb3d8bbwe";
} internal class Singleton
{
    internal const string PackageFamilyName = "MicrosoftCorporationII.WinAppRuntime.Singleton_8wekyb3d8bbwe";
} }
namespace Microsoft.WindowsAppSDK.Runtime.Packages.DDLM { internal class X86
{
    internal const string PackageFamilyName = "Microsoft.WinAppRuntime.DDLM.2.5.1.0-x8_8wekyb3d8bbwe";
} internal class X64
{
    internal const string PackageFamilyName = "Microsoft.WinAppRuntime.DDLM.2.5.1.0-x6_8wekyb3d8bbwe";
} internal class Arm64
{
    internal const string PackageFamilyName = "Microsoft.WinAppRuntime.DDLM.2.5.1.0-a6_8wekyb3d8bbwe";
} }
namespace Microsoft.Windows.ApplicationModel.WindowsAppRuntime.Common { internal class AutoInitialize
{
    /// <summary>
    /// ModuleInitializer makes the runtime call this once before other code in the assembly runs,
    /// so the bootstrap happens before App's constructor.
    /// </summary>
    [global::System.Runtime.CompilerServices.ModuleInitializer]
    internal static void InitializeWindowsAppSDK()
    {
        Microsoft.Windows.ApplicationModel.DynamicDependency.BootstrapCS.AutoInitialize.AccessWindowsAppSDK();
    }
} }
namespace Microsoft.Windows.ApplicationModel.DynamicDependency.BootstrapCS { internal class AutoInitialize
{
    internal static void AccessWindowsAppSDK()
    {
        // PackageVersion wraps the packed Runtime.Version value as the lowest framework package
        // version the bootstrapper accepts.
        PackageVersion minVersion = new(Microsoft.WindowsAppSDK.Runtime.Version.UInt64);
        // The bootstrapper looks for a framework package of Release's major.minor. On failure the
        // process exits with the HRESULT as its exit code, so no window or crash log appears.
        if (!Bootstrap.TryInitialize(Microsoft.WindowsAppSDK.Release.MajorMinor, Microsoft.WindowsAppSDK.Release.VersionTag, minVersion, Options, out int hr))
        {
            global::System.Environment.Exit(hr);
        }
    }

    /// <summary>
    /// Passed to TryInitialize as the option for the case where no matching framework package is
    /// found.
    /// </summary>
    internal static Bootstrap.InitializeOptions Options { get => Bootstrap.InitializeOptions.OnNoMatch_ShowUI; }
} }
