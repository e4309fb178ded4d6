/*
 * Tests of the playlist and program models: the XML exchange, Clone and PlaylistItem.Name.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using CommonServices.Models;
using Xunit;

namespace CommonServices.Tests
{
    public class ModelsTests
    {
        [Fact]
        public void ProgramsRoundTripThroughXml()
        {
            Programs programs = new Programs { ProgramVersion = 3 };
            foreach (string name in new[] { "Morning", "Evening" })
            {
                ProgramItem program = new ProgramItem { ProgramName = name };
                program.Playlist.DateCreated = new DateTime(2026, 12, 1);
                // InPoint is left unset so the round trip can show that it comes back null.
                program.Playlist.Items.Add(new PlaylistItem { Song = name + " song", BPM = 120, AudioFileHash = "h1" });
                programs.Items.Add(program);
            }
            XmlSerializer serializer = new XmlSerializer(typeof(Programs));
            // A StringWriter keeps the XML in memory so its text can be searched as well as read
            // back.
            StringWriter writer = new StringWriter();

            serializer.Serialize(writer, programs);
            string xml = writer.ToString();
            Programs read = (Programs)serializer.Deserialize(new StringReader(xml));

            // The lists are written as Items and Item elements, and the computed Name is not
            // written at all.
            Assert.Contains("<Items>", xml);
            Assert.Contains("<Item>", xml);
            Assert.DoesNotContain("<Name>", xml);
            Assert.Equal(3, read.ProgramVersion);
            // The order of the programs survives the round trip.
            Assert.Equal(new[] { "Morning", "Evening" }, read.Items.ConvertAll(p => p.ProgramName));
            PlaylistItem item = read.Items[1].Playlist.Items[0];
            Assert.Equal("Evening song", item.Song);
            Assert.Equal(120, item.BPM);
            Assert.Null(item.InPoint);
            Assert.Equal(new DateTime(2026, 12, 1), read.Items[1].Playlist.DateCreated);
        }

        [Fact]
        public void EditingACloneLeavesTheOriginalAsItWas()
        {
            Playlist original = new Playlist { DateCreated = new DateTime(2026, 12, 1) };
            original.Items.Add(new PlaylistItem { Song = "a" });

            // Clone has to copy the items too, not just the list: editing the copy's first item
            // and adding a second leave the original with one item whose Song is still a.
            Playlist copy = (Playlist)original.Clone();
            copy.Items[0].Song = "b";
            copy.Items.Add(new PlaylistItem());

            Assert.Equal(original.DateCreated, copy.DateCreated);
            Assert.Single(original.Items);
            Assert.Equal("a", original.Items[0].Song);
        }

        [Theory]
        [InlineData("BED", "h1", "f")]
        [InlineData("SONG", "h1", "a/Media/h1&Feat=f")]
        [InlineData("SONG", "", "a&Feat=f")]
        public void NameDependsOnTypeAndHash(string type, string hash, string expected)
        {
            // With Song a and LegacyFile f: BED gives just the legacy file; SONG with hash h1
            // gives a, then /Media/ and the hash, then &Feat= and f; SONG with an empty hash
            // leaves out the /Media/ part.
            PlaylistItem item = new PlaylistItem { Type = type, Song = "a", AudioFileHash = hash, LegacyFile = "f" };

            Assert.Equal(expected, item.Name);
        }
    }
}
