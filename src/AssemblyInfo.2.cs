namespace RealWindows
{
    public static class AssemblyInfo
    {
        /// <summary>
        /// Assembly version string kept as a constant so code can read it.
        /// </summary>
        public const string Version = "1.0.1.0";
    }
}
