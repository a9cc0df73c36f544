/*
 * Entry point that passes the command-line arguments unchanged to Bootstrap.RunApp.
 */
using System;

namespace Garvetix
{
    static class Garvetix32
    {
        /// <summary>
        /// Puts the main thread in a COM single-threaded apartment.
        /// </summary>
        [STAThread]
        public static void Main(String[] args)
        {
            Bootstrap.RunApp(args);
        }
    }
}
