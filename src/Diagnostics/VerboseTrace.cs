#region Using directives

using System.Diagnostics;

#endregion

namespace Sage.Diagnostics
{
    public static class VerboseTrace
    {
        /// <summary>
        /// Formats the message and writes it through System.Diagnostics.Trace. The source, when
        /// given, names the category.
        /// </summary>
        public static void WriteLine(object source, string format, params object[] args)
        {
            Trace.WriteLine(string.Format(format, args), source?.GetType().FullName);
        }
    }
}
