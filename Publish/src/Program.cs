/*
 * Console entry point that loads publication settings from an XML file, publishes them, waits for
 * the return key and then unpublishes.
 */
using System;
using XPOPublication;

namespace Publish
{
    class Program
    {
        static void Main(string[] args)
        {
            // More than one argument gets a usage line and ends; no argument falls back to the
            // default file name.
            if(args.Length > 1) {
                Console.WriteLine("Syntax: Publish.exe [configFileName.xml]");
                return;
            }

            Console.WriteLine("XPO publication service starting up.");

            string configFileName = "publications.xml";

            if(args.Length == 1) {
                configFileName = args[0];
                Console.WriteLine("Using custom config file '{0}'.", configFileName);
            } else {
                Console.WriteLine("Using default config file 'publications.xml'.");
            }

            try {
                PublicationManager man = PublicationManager.FromXml(configFileName);
                man.Publish();
                Console.WriteLine(new string('-', 60));
                Console.WriteLine("Publication is ready. Hit return to terminate.");
                Console.WriteLine(new string('-', 60));
                // Publication stays active only while this call blocks, so UnPublish runs only
                // after return is hit.
                Console.ReadLine();
                man.UnPublish();
            } catch(Exception exc) {
                Console.WriteLine("An exception occured: {0}", exc.Message);
            }
        }
    }
}
