/*
 * Pins the Windows App SDK release and runtime version the app expects, and uses a module
 * initializer to start that runtime before any other code in the assembly runs. The version and
 * package family constants describe what is requested. AutoInitialize passes the packed versions
 * and Options to the bootstrapper. If initialization fails, the process ends.
 */
using System;
using Microsoft.Windows.ApplicationModel.DynamicDependency;

namespace Microsoft.WindowsAppSDK
{
    using INT32 = Int32;
    internal class Release
    {
        internal const UInt16 Major = 1;
        internal const UInt16 Minor = 6;
        internal const UInt16 Patch = 0;
        /// <summary>
        /// Packs Major into the high 16 bits and Minor into the low 16 bits: 1&lt;&lt;16 | 6 gives
        /// 0x00010006, which is the major-minor form the bootstrapper takes.
        /// </summary>
        internal const UInt32 MajorMinor = 0x00010006;
        internal const String Channel = "stable";
        internal const String VersionTag = "";
        internal const String VersionShortTag = "";
        internal const String FormattedVersionTag = "";
        internal const String FormattedVersionShortTag = "";
    }
}

namespace Microsoft.WindowsAppSDK.Runtime
{
    using INT32 = Int32;
    internal class Identity
    {
        internal const String Publisher = @"CN=Microsoft Corporation, O=Microsoft Corporation, L=Redmond, S=Washington, C=US";
        internal const String PublisherId = "8wekyb3d8bbwe";
    }

}

namespace Microsoft.WindowsAppSDK.Runtime
{
    using INT32 = Int32;
    internal class Version
    {
        internal const UInt16 Major = 6000;
        internal const UInt16 Minor = 318;
        internal const UInt16 Build = 2304;
        internal const UInt16 Revision = 0;
        /// <summary>
        /// Packs the four 16-bit parts of DotQuadString from high to low: 6000&lt;&lt;48 +
        /// 318&lt;&lt;32 + 2304&lt;&lt;16 + 0 equals this value, which PackageVersion unpacks as
        /// the minimum runtime version.
        /// </summary>
        internal const UInt64 UInt64 = 1688851226214531072ul;
        internal const String DotQuadString = "6000.318.2304.0";
    }

}

namespace Microsoft.WindowsAppSDK.Runtime.Packages
{
    using INT32 = Int32;
    internal class Framework
    {
        internal const String PackageFamilyName = "Microsoft.WindowsAppRuntime.1.6_8wekyb3d8bbwe";
    }
}

namespace Microsoft.WindowsAppSDK.Runtime.Packages
{
    using INT32 = Int32;
    internal class Main
    {
        internal const String PackageFamilyName = "MicrosoftCorporationII.WinAppRuntime.Main.1.6_8wekyb3d8bbwe";
    }
}

namespace Microsoft.WindowsAppSDK.Runtime.Packages
{
    using INT32 = Int32;
    internal class Singleton
    {
        internal const String PackageFamilyName = "MicrosoftCorporationII.WinAppRuntime.Singleton_8wekyb3d8bbwe";
    }
}

namespace Microsoft.WindowsAppSDK.Runtime.Packages.DDLM
{
    using INT32 = Int32;
    internal class X86
    {
        /// <summary>
        /// Each DDLM family name embeds the same dot-quad version as Runtime.Version, with one
        /// class per processor architecture.
        /// </summary>
        internal const String PackageFamilyName = "Microsoft.WinAppRuntime.DDLM.6000.318.2304.0-x8_8wekyb3d8bbwe";
    }
}

namespace Microsoft.WindowsAppSDK.Runtime.Packages.DDLM
{
    using INT32 = Int32;
    internal class X64
    {
        internal const String PackageFamilyName = "Microsoft.WinAppRuntime.DDLM.6000.318.2304.0-x6_8wekyb3d8bbwe";
    }
}

namespace Microsoft.WindowsAppSDK.Runtime.Packages.DDLM
{
    using INT32 = Int32;
    internal class Arm64
    {
        internal const String PackageFamilyName = "Microsoft.WinAppRuntime.DDLM.6000.318.2304.0-a6_8wekyb3d8bbwe";
    }
}

namespace Microsoft.Windows.ApplicationModel.DynamicDependency.BootstrapCS
{
    internal class AutoInitialize
    {
        /// <summary>
        /// A module initializer runs once when the module loads, before App or any other code in
        /// it. This way the runtime is resolved before any WinUI type is touched.
        /// </summary>
        [global::System.Runtime.CompilerServices.ModuleInitializerAttribute]
        internal static void AccessWindowsAppSDK()
        {
            uint majorMinorVersion = global::Microsoft.WindowsAppSDK.Release.MajorMinor;
            string versionTag = @"";
            PackageVersion minVersion = new PackageVersion(global::Microsoft.WindowsAppSDK.Runtime.Version.UInt64);
            Microsoft.Windows.ApplicationModel.DynamicDependency.Bootstrap.InitializeOptions options = Options;
            int hr;
            // TryInitialize reports failure through hr rather than by throwing. On failure the
            // process exits with that HRESULT as its exit code, so nothing after this point runs
            // without the runtime.
            if (!Microsoft.Windows.ApplicationModel.DynamicDependency.Bootstrap.TryInitialize(majorMinorVersion, versionTag, minVersion, options, out hr))
            {
                global::System.Environment.Exit(hr);
            }
        }

        internal static Bootstrap.InitializeOptions Options
        {
            // Asks the bootstrapper to show UI when no installed runtime matches the requested
            // version.
            get => Bootstrap.InitializeOptions.OnNoMatch_ShowUI;
        }
    }
}
