/*
 * Runs one download through the exported toolkit from the command line: it gets an instance,
 * optionally sets a proxy, sends one request, then prints the status, the body size and whether
 * writing the body to OUTFILE worked.
 */
using System;

namespace ToolkitAuthentication.Example
{
    /// <summary>
    /// Does the native caller's part: URL REQUEST OUTFILE [PROXYNAME PROXYTYPE [USERNAME PASSWORD]].
    /// </summary>
    public static class Program
    {
        public static void Main(String[] args)
        {
            Exports.GetClass(out IToolkitAuthenticationClass toolkit);
            // Both PROXYNAME and PROXYTYPE must be present; Int32.Parse throws if PROXYTYPE is not
            // a number.
            if (args.Length > 4)
            {
                String username = args.Length > 5 ? args[5] : null;
                String password = args.Length > 6 ? args[6] : null;
                toolkit.SetProxy(args[3], username, password, null, 1, Int32.Parse(args[4]), username != null ? 1 : 0, 0);
            }
            // GetRequest takes the request path first and the host second, so args[1] comes before
            // args[0].
            Console.WriteLine("GetRequest: " + toolkit.GetRequest(args[1], args[0]));
            Console.WriteLine("ReadSize: " + toolkit.ReadSize());
            Console.WriteLine("Write: " + toolkit.Write(args[2]));
        }
    }
}
