using System;
using System.IO;
using Brarovo.Front.Api.InMemory;

namespace Brarovo.Front.Api.CcvPaymentPlugin.FrontHost
{
    /// <summary>
    /// Does the front's part: installs the in-memory front, creates the plugin as the front does,
    /// disposes it, and shows what the plugin logged and the messages it added.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            var front = InMemoryFront.Install(Path.Combine(Path.GetTempPath(), "CcvPaymentPlugin"));
            try
            {
                using (new CcvPaymentPlugin())
                {
                    Console.WriteLine("The plugin started.");
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("The plugin stopped: " + e);
            }

            Console.WriteLine("Front log: " + front.Log.Lines.Count + " lines; messages added: " + front.Messages.Count);
            front.Messages.ForEach(Console.WriteLine);
        }
    }
}
