namespace Ixtarex.Engine
{
    static class NativeMorpheme
    {
        /// <summary>
        /// Must equal the library name written literally in each DllImport, since those attributes
        /// repeat the string rather than use this constant.
        /// </summary>
        public const string DllName = "nativemorpheme";
    }
}
