/*
 * Reads the JSON file named by the first argument, passes it with the next two arguments to
 * DataProviderToXml.GetXmlFile, and writes the returned bytes to standard output.
 */
using System;
using System.IO;
using Syvetix.EFP;

namespace DataProviderToXmlExample
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var provider = new JsonDataProvider(File.ReadAllText(args[0]));
            var xml = DataProviderToXml.GetXmlFile(provider, args[1], args[2]);
            using (var output = Console.OpenStandardOutput())
            {
                output.Write(xml, 0, xml.Length);
            }
        }
    }
}
