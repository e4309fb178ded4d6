/*
 * Holds the playlist and program data the client exchanges as XML. A Programs root lists
 * ProgramItems, each owning a Playlist whose PlaylistItems serialize under "Items"/"Item" element
 * names. Clone copies a playlist so that the copy can be edited without touching the original.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace CommonServices.Models
{
	[Serializable]
	[XmlRoot("Playlist")]
	public class Playlist : ICloneable
	{
		public Playlist()
		{
		}
		
		[XmlArray("Items")]
		[XmlArrayItem("Item", typeof(PlaylistItem))]
		public List<PlaylistItem> Items = new List<PlaylistItem>();

		/// <summary>
		/// Clones every item rather than sharing the list, so adding, removing or editing items in
		/// the copy leaves this playlist unchanged.
		/// </summary>
		public object Clone()
		{
			Playlist NewPlaylist = new Playlist();
			foreach(PlaylistItem Item in Items)
			{
				NewPlaylist.Items.Add((PlaylistItem)Item.Clone());
			}

			NewPlaylist.DateCreated = this.DateCreated;
			return NewPlaylist;
		}
	
		public System.DateTime DateCreated {get;set;} 
	} // CommonServices.Models.Playlist
	

	[Serializable]
	
	public class PlaylistItem : ICloneable
	{
		public PlaylistItem()
		{
		}
		
		public System.Guid ID {get;set;} 
		public string Type {get;set;} 
		public string Artist {get;set;} 
		public string Feat {get;set;} 
		public string Song {get;set;} 
		public int MMSerial {get;set;} 
		public float Rating {get;set;} 
		public int? BPM {get;set;} 
		public double? InPoint {get;set;} 
		public double? OutPoint {get;set;} 
		public double? VideoInPoint {get;set;} 
		public double? VideoOutPoint {get;set;} 
		public double? AudioInPoint {get;set;} 
		public double? AudioOutPoint {get;set;} 
		public string LegacyFile {get;set;} 
		public double LegacyInPoint {get;set;} 
		public double LegacyOutPoint {get;set;} 
		public string AudioFileHash {get;set;} 
		
		[XmlIgnore]
		public string Name
		{
			get
			{
			    // BED items use LegacyFile alone. For other types, Song "a", AudioFileHash "h1"
			    // and LegacyFile "f" give "a/Media/h1&Feat=f", while an empty hash drops the media
			    // part and gives "a&Feat=f". Null strings concatenate as empty.
			    if (this.Type == "BED") return this.LegacyFile;
			    string MediaPath = "";
			    if (!string.IsNullOrEmpty(this.AudioFileHash))
			      MediaPath = "/Media/" + this.AudioFileHash;

			    return string.Concat(this.Song, MediaPath, "&Feat=", this.LegacyFile);
			}
		}

	
		public object Clone()
		{
			// A shallow copy is enough because every property is a value type, a nullable value or
			// an immutable string.
			return this.MemberwiseClone();
		}
	} // CommonServices.Models.PlaylistItem
	

	[Serializable]
	[XmlRoot("Programs")]
	public class Programs
	{
		public Programs()
		{
		}
		
		[XmlArray("Items")]
		[XmlArrayItem("Item", typeof(ProgramItem))]
		public List<ProgramItem> Items = new List<ProgramItem>();
	
		public System.DateTime OfflineExpiryDate {get;set;} 
		public int ProgramVersion {get;set;} 
	} // CommonServices.Models.Programs
	

	[Serializable]
	
	public class ProgramItem
	{
		public ProgramItem()
		{
		}
		
		public int ProgramID {get;set;} 
		public string ProgramName {get;set;} 
		public string ProgramGroup {get;set;} 
		public float ProgramRating {get;set;} 
		public string ProgramMedia {get;set;} 
		public string ProgramDescription {get;set;} 
		public bool IsUser {get;set;} 
		public bool IsUserGroup {get;set;} 
		public bool IsService {get;set;} 
		public bool IsDisabled {get;set;} 
		public int ProgramVersion {get;set;} 
		/// <summary>
		/// Each item starts with an empty playlist, so Playlist is not null after construction.
		/// </summary>
		public Playlist Playlist = new Playlist();
	} // CommonServices.Models.ProgramItem
}
