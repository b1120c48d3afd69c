namespace Ixtarex.Engine
{
    static class NativeMorpheme
    {
        /// <summary>
        /// The native library every DllImport of the module loads.
        /// </summary>
        public const string DllName = "nativemorpheme";
    }
}
