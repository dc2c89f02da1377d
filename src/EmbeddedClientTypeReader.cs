#region Using directives

using System;
using System.IO;
using System.Reflection;

using Sage.ELNETIA.Licensing.Interfaces;

#endregion

namespace Sage.ELNETIA.Licensing
{
    /// <summary>
    /// Gives the assembly that holds EmbeddedClientTypeReader, which the proxy's client-context
    /// calls reach by reflection.
    /// </summary>
    public static class ClientTypeReaderAssembly
    {
        public static Assembly Load()
        {
            return typeof(EmbeddedClientTypeReader).Assembly;
        }
    }

    /// <summary>
    /// Reads the client type that this library embeds as the resource ClientType.txt.
    /// </summary>
    public static class EmbeddedClientTypeReader
    {
        public static ClientType Read()
        {
            using (StreamReader reader = new StreamReader(typeof(EmbeddedClientTypeReader).Assembly.GetManifestResourceStream("ClientType.txt")))
            {
                return (ClientType)Enum.Parse(typeof(ClientType), reader.ReadToEnd().Trim());
            }
        }
    }
}
