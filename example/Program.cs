namespace Teltanex.CryptoServer.Example
{
    using System;

    /// <summary>
    /// Stores a connection string when one is given, then prints it as plain text, as the
    /// read-only hex bundle, and the document.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.WriteLine("usage: Example USER PASSWORD SERVER MODULE [CONNECTIONSTRING]");
                return 1;
            }
            try
            {
                clsConnectionsStrings connections = new clsConnectionsStrings(args[0], args[1]);
                if (args.Length > 4)
                {
                    connections.modConnectionString(args[2], args[3], args[4]);
                }
                Console.WriteLine(connections.getConnectionString(args[2], args[3]));

                clsConnectionsStrings readOnly = new clsConnectionsStrings();
                Console.WriteLine(readOnly.getConnectionString(args[2], args[3]));
                Console.WriteLine(readOnly.ConnXml.OuterXml);
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }
        }
    }
}
