using System;
using Drarevik;

namespace DrarevikExample
{
    public class Program
    {
        /// <summary>
        /// Sends a text message with DrarevikClient and prints its status code (a DrarevikStatusEnum)
        /// <para>Usage: Example.exe USERNAME PASSWORD PHONENUMBER TEXT</para>
        /// </summary>
        public static void Main(string[] args)
        {
            // All four arguments must be given; with fewer, args indexing throws
            // IndexOutOfRangeException before any login.
            using (DrarevikClient client = new DrarevikClient(args[0], args[1]))
            {
                Console.WriteLine(client.SendMessage(args[2], args[3]));
            }
        }
    }
}
