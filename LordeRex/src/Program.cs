/*
 * Creates a SitOut client, prints each progress message it raises, stores the login data, then
 * connects and waits for a key press so the process stays open.
 */
using System;
using LordeRex.Poker;
using KNLib;
using LordeRex.EventCollection;

namespace LordeRex
{
    class Program
    {
        static void Main(string[] args)
        {
            SitOut sitOut = new SitOut();

            sitOut.OnProgressChanged += sitOut_OnProgressChanged;
            sitOut.Login("ExampleUser", "<password>", "Poker Stundenfinale");
            sitOut.Connect(0);
            Console.ReadKey();
        }

        private static void sitOut_OnProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            Console.WriteLine(e.Message);
        }
    }
}
