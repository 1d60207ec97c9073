// Stands in for the iRacing simulator. Usage: IRacingSim <session.yaml>
// Keys: R toggles replay playing, S reads the file again, Q disconnects and ends.
using System;
using System.IO;

namespace IRacingSim
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            using (var map = new SimulatorMemoryMap(File.ReadAllText(args[0])))
            {
                Console.WriteLine("Connected. R: toggle replay playing, S: read the session info again, Q: quit.");
                while (true)
                {
                    switch (char.ToUpperInvariant(Console.ReadKey(true).KeyChar))
                    {
                        case 'R':
                            map.ReplayPlaying = !map.ReplayPlaying;
                            Console.WriteLine("Replay playing: " + map.ReplayPlaying);
                            break;
                        case 'S':
                            map.SetSessionInfo(File.ReadAllText(args[0]));
                            Console.WriteLine("Session info updated.");
                            break;
                        case 'Q':
                            map.Stop();
                            Console.WriteLine("Disconnected.");
                            return;
                    }
                }
            }
        }
    }
}
