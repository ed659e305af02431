using System;
using System.Text;

namespace Norberio.Devices.MCR42 {

	/** Channel read event */
	public delegate void ChMemReadEventHandler( object sender, ChMemReadEventArgs e);

	public class ChMemReadEventArgs : EventArgs {
		private int _group;
		private int _channel;

		public ChMemReadEventArgs( int group, int channel) {
			_group = group;
			_channel = channel;
		}

		public int Group {
			get { return _group; }
		}
		public int Channel {
			get { return _channel; }
		}
	}

	/** Group header read event */
	public delegate void GrMemReadEventHandler( object sender, GrMemReadEventArgs e);

	public class GrMemReadEventArgs : EventArgs {
		private int _group;

		public GrMemReadEventArgs( int group) {
			_group = group;
		}

		public int Group {
			get { return _group; }
		}
	}

	/**
	  * Channel memory: groups of channels, as the unit holds them
	  */
	public class ChMem {

		/**
		  * A channel: two flag bits (bit 0 cleared = hidden, bit 1 cleared = locked) and the
		  * frequency in Hz
		  */
		public class Channel {
			private byte _flags;
			private int _freq;
			private bool _isRead;

			/** A visible, unlocked channel, not read */
			public Channel() {
				_flags = 0x03;
			}

			public Channel( byte flags, int freqHz) {
				_flags = flags;
				Freq = freqHz;
			}

			public byte Flags {
				get { return _flags; }
			}

			/** Frequency in Hz; setting it marks the channel read */
			public int Freq {
				get { return _freq; }
				set {
					_freq = value;
					_isRead = true;
				}
			}

			public bool IsRead {
				get { return _isRead; }
			}

			public bool IsHidden {
				get { return ( _flags & 0x01) == 0; }
				set { _flags = value ? (byte)( _flags & 0xFE) : (byte)( _flags | 0x01); }
			}

			public bool IsLocked {
				get { return ( _flags & 0x02) == 0; }
				set { _flags = value ? (byte)( _flags & 0xFD) : (byte)( _flags | 0x02); }
			}
		}

		/**
		  * A group: header (name, description, state) and its channels
		  */
		public class Group {
			private string _name = "";
			private string _descr = "";
			private bool _isLocked;
			private bool _isHidden;
			private bool _isRead;
			private Channel[] _channels;

			public Group( int chCount) {
				_channels = new Channel[ chCount];
				for ( int ch=0; ch<chCount; ch++)
					_channels[ ch] = new Channel();
			}

			public string Name {
				get { return _name; }
				set { _name = value; }
			}
			public string Descr {
				get { return _descr; }
				set { _descr = value; }
			}
			public bool IsLocked {
				get { return _isLocked; }
				set { _isLocked = value; }
			}
			public bool IsHidden {
				get { return _isHidden; }
				set { _isHidden = value; }
			}
			public bool IsRead {
				get { return _isRead; }
			}
			public Channel[] Channels {
				get { return _channels; }
			}

			public bool AllChannelsHidden() {
				foreach ( Channel c in _channels)
					if ( !c.IsHidden)
						return false;
				return true;
			}

			/**
			  * GR_MEM payload: group, state byte (bit 0 cleared = hidden, bit 1 cleared = locked),
			  * 8-byte space-padded name, 0 to 32 description bytes. Marks the group read.
			  */
			public void SetHeaderFromPayload( byte[] payload) {
				_isHidden = ( payload[ 1] & 0x01) == 0;
				_isLocked = ( payload[ 1] & 0x02) == 0;
				_name = Encoding.Latin1.GetString( payload, 2, 8).TrimEnd( ' ');
				_descr = Encoding.Latin1.GetString( payload, 10, payload.Length - 10);
				_isRead = true;
			}
		}

		private Group[] _groups;

		public ChMem( int grCount, int chCount) {
			_groups = new Group[ grCount];
			for ( int gr=0; gr<grCount; gr++)
				_groups[ gr] = new Group( chCount);
		}

		public Group[] Groups {
			get { return _groups; }
		}

		public bool AllGroupsHidden() {
			foreach ( Group g in _groups)
				if ( !g.IsHidden)
					return false;
			return true;
		}

		/** WDF flag text is inverted: "0" = hidden, "1" or a missing key = visible */
		public static bool IsHidden( string s) {
			return IsSet( s);
		}

		/** WDF flag text is inverted: "0" = locked, "1" or a missing key = unlocked */
		public static bool IsLocked( string s) {
			return IsSet( s);
		}

		private static bool IsSet( string s) {
			return s == "0";
		}

		/** The 24-bit little-endian count at start, times unitHz */
		public static int GetFreqFromMsgPayload( byte[] payload, int start, int unitHz) {
			return ( payload[ start] | ( payload[ start+1] << 8) | ( payload[ start+2] << 16)) * unitHz;
		}
	}
}
