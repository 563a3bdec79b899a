using System.Reflection;

[assembly: AssemblyVersion(RealWindows.AssemblyInfo.Version)]
namespace RealWindows
{
    public static class AssemblyInfo { public const string Version = "1.2.4.0"; }
}
