/*
 * Checks that GetInstance returns one shared object, then gives it a logger with a non-empty
 * source, which the logger's constructor takes as turning logging on.
 */
using System;
using Autodesk.Connectivity.CloudLicenseManagerHubWrapper;

namespace ClmHubExample
{
    class Program
    {
        static void Main()
        {
            ClmHubWrapper first = ClmHubWrapper.GetInstance();
            ClmHubWrapper second = ClmHubWrapper.GetInstance();
            Console.WriteLine("One instance: {0}", ReferenceEquals(first, second));

            ClmHubLogger logger = new ClmHubLogger("ClmHubExample");
            first.SetLogger(logger);
            Console.WriteLine("Own logger set, logging: {0}", logger.IsLogging());
        }
    }
}
