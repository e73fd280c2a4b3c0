using System.Diagnostics;

namespace JalneLor.Helpers
{
    internal static class Dump
    {
        /// <summary>Ladicí výpis řady hodnot do výstupu debuggeru; v Release se volání vynechává.</summary>
        [Conditional("DEBUG")]
        public static void DumpData<T>(IEnumerable<T> data, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
        {
            Debug.WriteLine($"{caller}: {string.Join(";", data)}");
        }
    }
}
