/*
 * Pings each address given on the command line and prints one "uid: status" line per address as
 * reports arrive. Each argument becomes an Asset whose Uid and IP_ADDRESS parameter are that
 * address, handed to a Pinger whose StatusRetrieved handler prints and signals one shared
 * countdown.
 */
using System;
using System.Net;
using System.Threading;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Omnia.Adapters.Utils;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Counts one signal per argument; with no arguments the count starts at zero, so Wait
            // returns at once.
            using (var reported = new CountdownEvent(args.Length))
            {
                foreach (var address in args)
                {
                    var asset = new Asset { Uid = address };
                    asset.Parameters.Add(new AssetParameter { Name = "IP_ADDRESS", Value = address });

                    var pinger = new Pinger(IPAddress.Parse(address), asset);
                    pinger.StatusRetrieved += (status, reportedAsset) =>
                    {
                        Console.WriteLine($"{reportedAsset.Uid}: {status}");
                        reported.Signal();
                    };
                    pinger.SendAsync();
                }

                reported.Wait();
            }
        }
    }
}
