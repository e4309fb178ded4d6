/*
 * The library's one example, playing its caller: lists the files of a share as another account,
 * copies each into a folder through the bandwidth throttle, then writes the copies as a playlist to
 * programs.xml and reads their names back from it.
 * Usage: Example.exe SHARE DEST USER PASSWORD DOMAIN [LIMIT_KBPS]
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Serialization;
using CommonServices;
using CommonServices.Models;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 5)
            {
                Console.WriteLine("Usage: Example.exe SHARE DEST USER PASSWORD DOMAIN [LIMIT_KBPS]");
                return 1;
            }

            BWThrottle throttle = new BWThrottle();
            throttle.PropertyChanged += name => Console.WriteLine("Changed: " + name);
            if (args.Length > 5)
                throttle.BandwidthLimit_KBps = double.Parse(args[5], CultureInfo.InvariantCulture);

            ProgramItem program = new ProgramItem { ProgramName = "Example" };
            foreach (FileInfo file in UNCAccess.GetFileListing(args[0], new List<string> { "*" }, args[2], args[3], args[4]))
            {
                double sizeKB = file.Length / 1024.0;
                throttle.RequestBandwidth(sizeKB);
                UNCAccess.CopyFile(args[2], args[3], args[4], file.FullName, Path.Combine(args[1], file.Name));
                throttle.NotifyBandwidthUsed(sizeKB);
                Console.WriteLine("Copied {0}: {1:F1} KBps, chunk {2} bytes", file.Name, throttle.CurrentBandwidth_KBps, throttle.GetSuggestedChunkSize());
                program.Playlist.Items.Add(new PlaylistItem { Type = "BED", LegacyFile = file.Name });
            }

            Programs programs = new Programs();
            programs.Items.Add(program);
            XmlSerializer serializer = new XmlSerializer(typeof(Programs));
            string xmlPath = Path.Combine(args[1], "programs.xml");
            using (StreamWriter writer = new StreamWriter(xmlPath))
                serializer.Serialize(writer, programs);
            using (StreamReader reader = new StreamReader(xmlPath))
                foreach (PlaylistItem item in ((Programs)serializer.Deserialize(reader)).Items[0].Playlist.Items)
                    Console.WriteLine("In programs.xml: " + item.Name);
            return 0;
        }
    }
}
