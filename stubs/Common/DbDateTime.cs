// Stand-in for the host program's platform API: the database server's clock.
using System;

namespace Briraria.Delo.Common
{
    public static class DbDateTime
    {
        /// <summary>The server's current time (here the machine's).</summary>
        public static DateTime Now => DateTime.Now;
    }
}
