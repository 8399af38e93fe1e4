using System;

namespace Sev.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Console.Error.WriteLine("usage: DATA.xml COMMAND [ARGS...]");
            return 2;
        }
    }
}
