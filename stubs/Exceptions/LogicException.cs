// Stand-in for the host program's platform API: the error a user is shown.
using System;

namespace Briraria.Delo.Exceptions
{
    public class LogicException : Exception
    {
        public LogicException(string message) : base(message) { }
    }
}
