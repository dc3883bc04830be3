// Stand-in for the club's 1C:Fitness HTTP service: serves the guests of guests.json until the process is stopped.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Newtonsoft.Json;

namespace Fitness1C
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: Fitness1C.exe USER PASSWORD [http://127.0.0.1:34560/]");
                return;
            }

            var prefix = args.Length > 2 ? args[2] : "http://127.0.0.1:34560/";
            var guests = JsonConvert.DeserializeObject<List<Guest>>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "guests.json")));
            new Fitness1CServer(prefix, args[0], args[1], guests);
            Console.WriteLine($"1C:Fitness stand-in listening on {prefix}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
