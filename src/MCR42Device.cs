/*
 * Drives a base unit with up to two receivers over a message transport. The public SendCmd_
 * methods build small byte payloads and pass them to Send. Every reply arrives later in RxMsg,
 * which decodes it into device fields, the per-receiver MCR42Rx objects or the channel memory
 * cache, then raises events. Browsing is a chain of replies: BrowseDevice starts the base browse,
 * OnBaseBrowseCompleted sends the first reads, the GET_CONFIG reply browses each receiver and asks
 * for the power mode, and the RX_POWER reply ends the browse. Bulk channel reads and writes share
 * one pair of sent/received counters and the reading, writing and sending flags, so only one such
 * operation can be tracked at a time.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;

using Norberio.DevComm;
using Norberio.Common.File;

namespace Norberio.Devices.MCR42 {
	/// <summary>
	/// Device driver on top of WDevice. Outgoing commands are fire-and-forget; all state here
	/// changes only when RxMsg handles a reply, so properties read right after a SendCmd_ call
	/// still hold the previous values.
	/// </summary>
	public class MCR42Device : WDevice {

	/** Constants ******************************************************************************************************/

		/** Group Number */
		public const int GR_COUNT = 40;

		/** Channel Number */
		public const int CH_COUNT = 60;

		/** Frequency Unit (250 Hz) */
		public const int FREQ_BASE_UNIT_HZ = 250;

		/** BitMask Byte Size */
		public const int NR_EN_BIT_MASK_BYTE_SIZE = 32;

		/* Base address of external memory area */
		private const int		MB_EXT_MEM_VAD			= 0x01000000;

		/* Base address of RX1 external memory area */
		private const int		RX1_EXT_MEM_VAD			= 0x02000000;

		/* Base address of RX2 external memory area */
		private const int		RX2_EXT_MEM_VAD			= 0x03000000;

		/// <summary>
		/// Compared with the password passed to BrowseDevice to choose Advance mode, and sent
		/// through SendCmd_Open after the base browse when that mode is active.
		/// </summary>
		private const string	ADV_PSW					= "<ADVANCED_PASSWORD>";

		/** Receiver name length */
		public const int RX_NAME_LENGTH = 12;


	/** Public Types ***************************************************************************************************/

		public enum RxPowerMode {
			/// <summary>
			/// Sent as the single RX_POWER payload byte and read back from the same byte; the value
			/// 3 is the bitwise OR of the other two.
			/// </summary>
			Rx1		= 1,
			Rx2		= 2,
			Rx1Rx2	= 3,
		}

		public enum HpRxSel {
			/// <summary>
			/// Second byte of the HP_CONF payload, both when writing and when decoding the reply.
			/// </summary>
			Rx1_L_R			= 0,
			Rx2_L_R			= 1,
			Rx1_L_Rx2_R		= 2
		}

		public enum HpSigSel {
			/// <summary>
			/// Third byte of the HP_CONF payload, both when writing and when decoding the reply.
			/// </summary>
			Line			= 0,
			TSqLine			= 1,
		}

		/** Diversity Mode */
		public enum DiversitySel {
			/** Squelch On */
			SquelchOn = 0,
			/** Selection A */
			SelA = 1,
			/** Selection B */
			SelB = 2,
			/** Selection A/B Mean Value */
			SelABMean = 3,
		}

		public enum MemIdx {
			/// <summary>
			/// Sent as the second byte of a MemHeaderMsg debug request and matched against the same
			/// byte of its reply to choose which copy-area headers to fill; IntMb is not handled in
			/// the reply.
			/// </summary>
			IntMb	= 0,
			ExtMb	= 1,
			ExtRx1	= 2,
			ExtRx2	= 3
		}

		public enum Base {
            /// <summary>
            /// Decoded from the fourth byte of the GET_CONFIG reply. ComPresent is true only for
            /// ComBattery and ComSupply, and Error (0) is also the value before any reply.
            /// </summary>
            Error		= 0,
            Philips		= 1,
            Ikegami		= 2,
            Sony		= 3,
            ComBattery  = 4,
            ComSupply   = 5,
            HpBattery   = 6,
            HpSupply    = 7
        }
		
        public enum MemoryType {
            /// <summary>
            /// Chooses the top byte that CombineAddress puts on an address; Flash matches no case
            /// there and leaves the address unchanged.
            /// </summary>
            Flash	= 0,
            ExtMb	= 1,
            ExtRx1	= 2,
            ExtRx2	= 3
        }
		
		/** Rssi Detectors */
		public enum RssiDetector {
			/** Rssi Single */
			Single	= 0,
			/** Rssi Min (Operations: Scan) */
			Min		= 1,
			/** Rssi Max (Operations: Scan) */
			Max		= 2,
		}

		/** Open mode */
		public enum OpenMode {
			/** User */
			User	= 0,
			/** Advance */
			Advance	= 1,
		}

		/**
		  * Class containing the base configuration parameters
		  */
		public class Config {

			/// <summary>
			/// Filled only by SetFromPayload from a GET_CONFIG reply; until then every count is 0
			/// and the base is Error, so loops over RxNum run zero times.
			/// </summary>
			private int		_rxNum;
			private int		_nGroups;
			private int		_nChannels;
			private Base	_base;

			public Config() {
			}

			/// <summary>
			/// Reads bytes 0 to 3 in fixed order: receiver count, group count, channel count, base
			/// type. RxMsg only calls this for a payload of exactly 4 bytes; a shorter array would
			/// throw here.
			/// </summary>
			public void SetFromPayload( byte[] data) {
				_rxNum = data[0];
				_nGroups = data[1];
				_nChannels = data[2];
				_base = (Base)data[3];
			}
		
			public int RxNum {
				get { return _rxNum; }
			}
			public int GrCount {
				get { return _nGroups; }
			}
			public int ChCount {
				get { return _nChannels; }
			}
			public Base Base {
				get { return _base; }
			}

		}

		/// <summary>
		/// The value serves both as the message address byte passed to WBMsg.Create and, through
		/// GetIndexFromAd or a direct cast, as the index into _rx.
		/// </summary>
		public enum RxAd {
			Rx1	= 0,
			Rx2	= 1
		}

		public class CopyAreaHeader {
			/// <summary>
			/// Both fields start at 0 and keep that value until a MemHeaderMsg reply for the
			/// matching memory arrives.
			/// </summary>
			private ushort _version;
			private ushort _crc;

			public CopyAreaHeader() {
				_version	= 0;
				_crc		= 0;
			}

			/// <summary>
			/// Reads the CRC from the two bytes at start and the version from the next two, using
			/// BitConverter in the machine's byte order. A read that runs past the array throws and
			/// is swallowed, so that field simply keeps its previous value.
			/// </summary>
			public void SetFromPayload( byte[] data, int start) {
				try { _crc	= BitConverter.ToUInt16( data, start); } catch {}
				try { _version = BitConverter.ToUInt16( data, start+2); } catch {}
			}

			public UInt16 Version {
				get { return _version; }
			}
			public UInt16 Crc {
				get { return _crc; }
			}
		}


	/** Events *********************************************************************************************************/

		public new event EventHandler BrowseCompleted = null;

		/// <summary>
		/// Raised for each channel stored from a READ_CH reply, and immediately by ReadChGroup for
		/// channels already in the cache.
		/// </summary>
		public event ChMemReadEventHandler ChMemRead = null;

		/// <summary>
		/// Raised for each group header stored from a GR_MEM reply, and immediately by ReadChGroup
		/// for headers already in the cache.
		/// </summary>
		public event GrMemReadEventHandler GrMemRead = null;

		/// <summary>
		/// Raised when a debug reply fills part of a receiver's RF memory; carries the source byte,
		/// the memory type and, for indexed tables, the table index.
		/// </summary>
		public event RfMemReadEventHandler RfMemRead = null;

		/// <summary>
		/// Raised only when a RssiAdc reply differs from the pair already stored for that receiver,
		/// not on every poll.
		/// </summary>
		public event RssiAdcChangedEventHandler RssiAdcChanged = null;

		/// <summary>
		/// Raised when the device answers the SwitchToDspDebugProtocol debug request.
		/// </summary>
		public event EventHandler ProtocolChanged = null;

		/** Rssi calibration completed event */
		public event EventHandler RssiCalibrationCompleted = null;

		/** MCR Timer Event */
		public event TimerTickEventHandler TimerTick = null;

		/** Channels memory read event */
		public event EventHandler AllChMemRead = null;

		/** Channels memory written event */
		public event EventHandler AllChMemWritten = null;


	/** Members ********************************************************************************************************/

		private ChMem _chMem;

		/**
		  * RX device objects
		  */
		private MCR42Rx [] _rx;

		/// <summary>
		/// Shared by the browse chain, the WDF checks (RxNum) and ComPresent; replaced in place by
		/// each GET_CONFIG reply.
		/// </summary>
		private Config _config;
		/// <summary>
		/// Set from each one-byte RX_POWER reply; during a browse that reply is also what ends the
		/// browse.
		/// </summary>
		private RxPowerMode _rxPower;

		/// <summary>
		/// Raw bytes from a two-byte DISP reply, contrast first; during a browse they are stored
		/// without raising DataChanged.
		/// </summary>
		private byte _lcdContrast;
		private byte _lcdTimeout;

		/// <summary>
		/// Signed: the first HP_CONF byte is cast to sbyte, so a reply byte of 0xF6 reads as -10.
		/// </summary>
		private sbyte	_hpVol;
		private HpRxSel	_hpRxSel;
		private HpSigSel	_hpSigSel;

		/// <summary>
		/// Chosen by BrowseDevice from the password. Advance adds the debug reads in
		/// OnBaseBrowseCompleted and the RX2 diversity read on the GET_CONFIG reply.
		/// </summary>
		private OpenMode _openMode;
		
		/// <summary>
		/// Always 32 bytes; NrEnable replies overwrite it byte by byte, and NrEnableBitMask hands
		/// out this same array.
		/// </summary>
		private byte[] _nrEnableBitMask;


		/// <summary>
		/// True from ReadChMem until the counted READ_CH and GR_MEM replies reach _nSentCmdCount;
		/// while set, READ_CH replies feed progress and the count.
		/// </summary>
		private bool _chMemReading;

		/// <summary>
		/// True from the start of a channel write until CheckForActivityCompleted sees every sent
		/// command answered; READ_CH replies and READ_CH errors are counted only while it is set.
		/// </summary>
		private bool _chMemWriting;

		/** A channel write is still sending: its sent count is not yet final */
		private bool _chMemSending;

		/**
		  * Line input level selection
		  */
		private bool _lineAnalog;


		/**
		  * External memory copy area 1 header information 
		  */
		private CopyAreaHeader _ExtMemCopyArea1;

		/**
		  * External memory copy area 2 header information 
		  */
		private CopyAreaHeader _ExtMemCopyArea2;

		/// <summary>
		/// One flag for the whole device, overwritten by the Diversity reply of whichever receiver
		/// answered last.
		/// </summary>
		private bool _autoDiversity;

		/** Number of sent memory commands */
		private int _nSentCmdCount;

		/** Number of received memory responses */
		private int _nRecRespCount;

		/**
		  * Construction
		  */
		public MCR42Device( ITransmitterDevice transmitter) : 
			base( transmitter, 
				0,							// firstAddress
				new DeviceMemory[] {
						new DeviceMemory(  6400, 128,	MemType.Flash,	128,	true),		// CONFIG INFO
						new DeviceMemory( 23552, 29696,	MemType.Flash,	512,	true),		// CH_MEM
						new DeviceMemory( 65536, 220160,MemType.Flash,	512,	true),		// PRESET_mem
						new DeviceMemory( MB_EXT_MEM_VAD, 16793600, MemType.ExtMb,	64,	false),		// External memory area 
						new DeviceMemory( RX1_EXT_MEM_VAD, 33554688, MemType.ExtMb,	8,	false),
						new DeviceMemory( RX2_EXT_MEM_VAD, 50331904, MemType.ExtMb,	8,	false),
																                                                                  },
				64)	// progBlockSize
		{
			// There are always two receiver objects, even if the config later reports one; index 0
			// is Rx1 and index 1 is Rx2, matching GetIndexFromAd. The base constructor gets the
			// memory map: config, channel and preset flash blocks, then the three external areas
			// whose start addresses are the same bases CombineAddress uses.
			_rx = new MCR42Rx[ 2];
			_rx[ 0] = new MCR42Rx( RxAd.Rx1);
			_rx[ 1] = new MCR42Rx( RxAd.Rx2);

			// The counts go into WDevice static fields, so they are shared by every device
			// instance; ChMem is sized from them here and again in ReadChMem.
			WDevice._grCount = GR_COUNT;
			WDevice._chCount = CH_COUNT;
			_chMem = new ChMem( WDevice._grCount, WDevice._chCount);

			_config = new Config();
			// Sized to NR_EN_BIT_MASK_BYTE_SIZE so the NrEnable reply can be copied into it
			// without reallocation.
			_nrEnableBitMask = new byte[ NR_EN_BIT_MASK_BYTE_SIZE];

			_ExtMemCopyArea1 = new CopyAreaHeader();
			_ExtMemCopyArea2 = new CopyAreaHeader();

			/* Base browse completed event */
			base.BrowseCompleted += new EventHandler( OnBaseBrowseCompleted);

			/* Hook RX messages */
			if (_transmitter != null) {
				// RxMsg is hooked only when a transmitter exists; without one, commands have no
				// reply path and no event in this class is ever raised by the device.
				_transmitter.RxByMe += new WBMsgEventHandler( RxMsg);
			}
		}




		/// <summary>
		/// Maps Rx1 to 0 and Rx2 to 1, the order of _rx; any other value throws a plain Exception.
		/// RxMsg calls this with the source of every reply that has no error code.
		/// </summary>
		public static int GetIndexFromAd( RxAd ad) {
			int i;

			switch ( ad) {
				case RxAd.Rx1:
					i = 0;
					break;
				case RxAd.Rx2:
					i = 1;
					break;
				default:
					throw new Exception( "Invalid RX address.");
			}

			return i;
		}

		/// <summary>
		/// Keeps the low 24 bits of the address and puts the area's base in the top byte. Example:
		/// 0x05001234 with ExtRx1 becomes 0x00001234, then 0x02001234. Flash returns the address
		/// untouched.
		/// </summary>
		public static int CombineAddress( int ad, MemoryType mem) {
			switch ( mem) {
				case MemoryType.ExtMb:
					ad &= 0xFFFFFF;
					ad |= MB_EXT_MEM_VAD;
					break;
				case MemoryType.ExtRx1:
					ad &= 0xFFFFFF;
					ad |= RX1_EXT_MEM_VAD;
					break;
				case MemoryType.ExtRx2:
					ad &= 0xFFFFFF;
					ad |= RX2_EXT_MEM_VAD;
					break;
			}
			return ad;
		}




		/// <summary>
		/// Hides the base method with new, so a call through a WDevice reference runs the base
		/// version instead. Clears only the two browse flags, so the next BrowseDevice runs a full
		/// browse again.
		/// </summary>
		public new void ResetData() {
			_browsed = false;
			_browsing = false;
		}

		/// <summary>
		/// _browsing is set before anything is sent so that the DISP, HP_CONF, GET_CONFIG and
		/// RX_POWER replies know they belong to a browse.
		/// </summary>
		public void BrowseDevice( string psw) {
			_browsing = true;

			// Exact ordinal comparison with the stored password; any other string, including null,
			// selects User mode.
			if ( string.Compare( psw, ADV_PSW) == 0)
				_openMode = OpenMode.Advance;
			else
				_openMode = OpenMode.User;

			// If a browse already completed, only the open mode is updated and no base browse is
			// started.
			if ( !_browsed)
				base.BrowseDevice();
		}

		/// <summary>
		/// Queues every calibration read for one receiver: a filter frequency and a filter DAC read
		/// per filter index, a dBuV and an ADC read per RSSI point, then PLL and codec gain, and
		/// last the copy-area header of that receiver's external memory. All replies come back
		/// through the DEBUG branch of RxMsg.
		/// </summary>
		public void BrowseDebugData( RxAd ad) {
			int i;

			/** RF filter memory */
			for ( i=0; i<RfFilter.RF_FILTER_CAL_NUM; i++) {
				SendCmd_ReadRfMemFilterFreq( ad, i);
				SendCmd_ReadRfMemFilterDac( ad, i);
			}

			/** RSSI memory */
			for ( i=0; i<Rssi.RSSI_CAL_NUM; i++) {
				SendCmd_ReadRfMemRssiDbuV( ad, i);
				SendCmd_ReadRfMemRssiAdc( ad, i);
			}
			SendCmd_ReadRfMemPll( ad);
			SendCmd_ReadCodecGainMem( ad);

			// Rx1 and Rx2 map to the ExtRx1 and ExtRx2 memory indices; the device-level ExtMb
			// header is read by OnBaseBrowseCompleted instead.
			if ( ad == RxAd.Rx1)
				SendCmd_ReadCopyAreaHeader( MemIdx.ExtRx1);
			else
				SendCmd_ReadCopyAreaHeader( MemIdx.ExtRx2);
		}



		/// <summary>
		/// Sends eleven reads for one receiver. Each reply updates the matching MCR42Rx in RxMsg
		/// and raises DataChanged; none of them is waited for to complete the browse.
		/// </summary>
		public void BrowseReceiver( RxAd ad) {
			SendCmd_ReadName( ad);
			SendCmd_ReadRxConfig( ad);
			SendCmd_ReadTuneCh( ad);
			SendCmd_ReadSquelch( ad);
			SendCmd_ReadSelectedNr( ad);
			SendCmd_ReadToneSquelch( ad);
			SendCmd_ReadSigInversion( ad);
			SendCmd_ReadComLevel( ad);
			SendCmd_ReadLineLevel( ad);
			SendCmd_ReadAes3Level( ad);
			SendCmd_ReadCalTone( ad);
		}

		#region Channel dialog

		/// <summary>
		/// Throws away the cache and re-reads everything: one group-header read plus CH_COUNT
		/// channel reads for each group. Any ChMem reference taken earlier from the ChMem property
		/// keeps pointing at the old object.
		/// </summary>
		public void ReadChMem() {
			int gr, ch;

			if ( _chMem != null)
				_chMem = null;
			_chMem = new ChMem( WDevice._grCount, WDevice._chCount);

			// Counts header and channel replies together: with the constructor's 40 groups that is
			// 40 × (1 + 60) = 2440 expected replies, while the progress bar total is 40 × 60 =
			// 2400 channels.
			_nSentCmdCount = WDevice._grCount * ( 1 + CH_COUNT);
			_nRecRespCount = 0;
			_chMemReading = true;
			base.OnActivity( 0, WDevice._grCount * CH_COUNT, "Reading channels memory...");

			for ( gr=0; gr<WDevice._grCount; gr++) {
				SendCmd_ReadGrHeader(gr);

				for ( ch=0; ch<CH_COUNT; ch++) {
					SendCmd_ReadCh( gr, ch);
				}
			}
		}

		/// <summary>
		/// Serves one group from the cache where possible: items already read raise their events at
		/// once, the rest are requested and raise the same events when the reply arrives. A group
		/// number out of range does nothing, and the bulk counters are not reset here.
		/// </summary>
		public void ReadChGroup( int gr) {
			int ch;

			if ( gr >= 0 && gr < WDevice._grCount) {

				if ( !_chMem.Groups[ gr].IsRead)
					SendCmd_ReadGrHeader( gr);
				else
					OnGrMemRead( gr);

				for ( ch=0; ch<CH_COUNT; ch++) {
					if ( !_chMem.Groups[ gr].Channels[ ch].IsRead)
						SendCmd_ReadCh( gr, ch);
					else
						OnChMemRead( gr, ch);
				}
			}
		}

		/**
		  * Allows to save MCR memory in wdf file.
		  */
		public void SaveChMemToWDF( string fname) {
			// Writes the values currently held in _chMem, not fresh device data; IniAppendValue
			// adds entries to the file named here.
			IniFile ini = new IniFile( fname);
			base.OnActivity( 0, WDevice._grCount, "Writing wdf file...");


			/*
			 * Save file info
			 */

			string section = "FILEINFO";
			// The DATE entry records the local date and time of the save.
			string data = string.Format( "{0} @ {1}", DateTime.Now.ToShortDateString(), DateTime.Now.ToLongTimeString());
			ini.IniAppendValue( section, "DATE", data);


			/*
			 * Save GROUP & CHANNEL parameters 
			 */
			int ch, gr;
			int freq;
			string s;

			for ( gr=0; gr<WDevice._grCount; gr++) {
				
				// Names are zero-padded: group 3 is section GROUP03, and its channel 7 uses key
				// CH07 with CH07_LOCK and CH07_HIDDEN beside it.
				section = string.Format( "GROUP{0:D2}", gr);
				ini.IniAppendValue( section, "NAME",        _chMem.Groups[ gr].Name);
				ini.IniAppendValue( section, "DESCRIPTION", _chMem.Groups[ gr].Descr);
				// Flags are written as the text 0 when the property is true and 1 when it is
				// false.
				ini.IniAppendValue( section, "LOCK",        ( _chMem.Groups[ gr].IsLocked ? "0" : "1"));
				ini.IniAppendValue( section, "HIDDEN",      ( _chMem.Groups[ gr].IsHidden ? "0" : "1"));

				for ( ch=0; ch<CH_COUNT; ch++) {
					s = string.Format( "CH{0:D2}", ch);
					// The cache holds hertz and the file kilohertz, using integer division:
					// 470,125,000 Hz is written as 470125.
					freq = _chMem.Groups[ gr].Channels[ ch].Freq / 1000;
					ini.IniAppendValue( section, s, string.Format( "{0:D}", freq));

					ini.IniAppendValue( section, s + "_LOCK",   ( _chMem.Groups[ gr].Channels[ ch].IsLocked ? "0" : "1"));
					ini.IniAppendValue( section, s + "_HIDDEN", ( _chMem.Groups[ gr].Channels[ ch].IsHidden ? "0" : "1"));
				}

				// Progress reports the index of the group just written, then a final full report
				// after the file is closed.
				base.OnActivity( gr, WDevice._grCount, "Writing wdf file...");
			}

			ini.IniClose();

			base.OnActivity( WDevice._grCount, WDevice._grCount, "");
		}

		/// <summary>
		/// Loads a WDF file into a fresh ChMem, checks it, then writes it to the device. Problems
		/// with single values are logged as warnings and that value is truncated or dropped; only
		/// an all-hidden layout aborts, by throwing before any command is sent.
		/// </summary>
		public void WriteChMemFromWDF( string fname) {
			IniFile ini = new IniFile( fname);
			string section, key, s, gname, gdescr;
			double freq, maxFreq, minFreq, freqMHz;
			int ifreq;
			int gr, ch, rx;
			// The file is parsed into this new object; _chMem is not changed by this method.
			ChMem newChMem = new ChMem( WDevice._grCount, CH_COUNT);

			base.OnActivity( 0, 1, "Reading wdf file...");

			if ( _config.RxNum == 2) {
				// With two receivers, a channel must suit both: the higher of the two minima and
				// the lower of the two maxima.
				minFreq = Math.Max( _rx[ 0].RxConfig.MinFreqMHz, _rx[ 1].RxConfig.MinFreqMHz);
				maxFreq = Math.Min( _rx[ 0].RxConfig.MaxFreqMHz, _rx[ 1].RxConfig.MaxFreqMHz);
			} else {
				minFreq = _rx[ 0].RxConfig.MinFreqMHz;
				maxFreq = _rx[ 0].RxConfig.MaxFreqMHz;
			}

			for ( gr=0; gr<WDevice._grCount; gr++) {
				section = string.Format( "GROUP{0:D2}", gr);

				/*
				 * Read group name, description
				 */
				gname = ini.IniReadValue( section, "NAME");
				// Group names are limited to the 8 name bytes of the header message, descriptions
				// to its 32 description bytes; longer text is cut and a warning logged.
				if ( gname.Length > 8) {
					s = string.Format( "Group {0:D2} name too long (max {1} characters).", gr, 8);
					gname = gname.Substring( 0, 8);
					s += string.Format( "\n    Group name will be truncated to '{0}'", gname);

					base.OnLogMessage( s, LogLevel.WARNING);
				}

				gdescr = ini.IniReadValue( section, "DESCRIPTION");
				if ( gdescr.Length > 32) {
					s = string.Format( "Group {0:D2} description too long (max {1} characters).", gr, 32);
					gdescr = gdescr.Substring( 0, 32);
					s += string.Format( "\n    Description will be truncated to '{0}'", gdescr);

					base.OnLogMessage( s, LogLevel.WARNING);
				}

				/*
				 * Store in new object
				 */
				newChMem.Groups[ gr].Name    = gname;
				newChMem.Groups[ gr].Descr   = gdescr;
				// The HIDDEN and LOCK texts are turned back into flags by ChMem, the inverse of
				// the 0/1 text written by SaveChMemToWDF.
				newChMem.Groups[ gr].IsHidden = ChMem.IsHidden( ini.IniReadValue( section, "HIDDEN"));
				newChMem.Groups[ gr].IsLocked = ChMem.IsLocked( ini.IniReadValue( section, "LOCK"));

				for ( ch=0; ch<CH_COUNT; ch++) {
					key = string.Format( "CH{0:D2}", ch);
					s = ini.IniReadValue( section, key);

					newChMem.Groups[ gr].Channels[ ch].IsLocked = ChMem.IsLocked( ini.IniReadValue( section, key + "_LOCK"));
					newChMem.Groups[ gr].Channels[ ch].IsHidden = ChMem.IsHidden( ini.IniReadValue( section, key + "_HIDDEN"));

					// An empty or missing channel key skips all frequency checks and leaves that
					// channel's frequency unset.
					if ( !string.IsNullOrEmpty( s)) {
						bool freqOk = true;

						freq = Convert.ToDouble( s);
						// The file holds kilohertz: 470125 becomes 470.125 MHz for the range
						// tests.
						freqMHz = freq / 1000.0;
						// Below-minimum and above-maximum values are each logged and only clear
						// freqOk, so parsing continues with the next channel.
						if ( freqMHz < minFreq) {
							freqOk = false;
							s  = string.Format( "Group = {0}, Ch = {1}, Freq = {2} MHz.\n", gr, ch, freqMHz);
							s += string.Format( "    Frequency value is out of device frequency range [{0} - {1} MHz].", minFreq, maxFreq);
							s += "\n";
							s += "    Channel frequency will not be programmed.";
							base.OnLogMessage( s, LogLevel.WARNING);
						}
						if ( freqMHz > maxFreq) {
							freqOk = false;
							s  = string.Format( "Group = {0}, Ch = {1}, Freq = {2} MHz.\n", gr, ch, freqMHz);
							s += string.Format( "    Frequency value is out of device frequency range [{0} - {1} MHz].", minFreq, maxFreq);
							s += "\n";
							s += "    Channel frequency will not be programmed.";
							base.OnLogMessage( s, LogLevel.WARNING);
						}

						// Converted to hertz for the PLL step test. Example: 470125 kHz gives
						// 470,125,000 Hz, which leaves remainder 0 with a 25,000 Hz step and
						// passes; 470130 kHz leaves 5,000 and is dropped.
						ifreq = (int)( freq * 1000);
						// Tested against each receiver up to RxNum, so with two receivers the
						// frequency must be a multiple of both steps.
						for ( rx=0; rx<_config.RxNum; rx++) {
							if ( ifreq % _rx[ rx].RxConfig.PllStepHz != 0) {
								freqOk = false;
								s  = string.Format( "Group = {0}, Ch = {1}, Freq = {2} KHz.\n", gr, ch, ifreq / 1000);
								s += string.Format( "    Frequency value is not multiple of RX{0} Pll Step [{1} Hz]", rx, _rx[ rx].RxConfig.PllStepHz);
								s += "\n";
								s += "    Channel frequency will not be programmed.";
								base.OnLogMessage( s, LogLevel.WARNING);
							}
						}

						// Only a frequency that passed every range and step test is stored in the
						// new memory.
						if ( freqOk)
							newChMem.Groups[ gr].Channels[ ch].Freq = ifreq;
					}
				}

				base.OnActivity( gr, WDevice._grCount, "Reading wdf file...");
			}

			// Hidden-flag rules are checked after the whole file is parsed and throw before any
			// write; the activity is reported complete (1 of 1) first.
			if ( newChMem.AllGroupsHidden()) {
				s  = "All groups are hidden. At least one group must be not hidden\n";
				s += "Can't load selected file.";
				base.OnActivity( 1, 1, "");
				throw new Exception ( s);
			}

			for ( gr = 0; gr < newChMem.Groups.Length; gr++) {

				// Hidden groups are exempt; each visible group needs at least one visible channel.
				if ( !newChMem.Groups[ gr].IsHidden) {

					// Any channel must be not hide, if group is not hidden
					if ( newChMem.Groups[ gr].AllChannelsHidden()) {
						s  = string.Format( "All channels of not hidden group {0} are hidden.\n", gr);
						s += "At least one channel must be not hidden\n";
						s += "Can't load selected file.";
						base.OnActivity( 1, 1, "");
						throw new Exception ( s);
					}
				}

			}


			/*
			 * Now write memory
			 */
			base.OnActivity( 0, 1, "Writing channels memory...");

			// The write state and counters are set before the first command is sent, so replies
			// arriving during the loop are counted; completion is checked once the loop is done.
			_chMemWriting = true;
			// While _chMemSending is set, CheckForActivityCompleted cannot finish, so a reply that
			// catches up with a partly built sent count cannot end the write early.
			_chMemSending = true;
			_nSentCmdCount = 0;
			_nRecRespCount = 0;
			
			for ( gr=0; gr<WDevice._grCount; gr++) {
				// Every group header is written, hidden or not; channels are written only when the
				// new memory marks them as read.
				SendCmd_WriteGrHeader( gr,
										newChMem.Groups[ gr].IsLocked,
										newChMem.Groups[ gr].IsHidden,
										newChMem.Groups[ gr].Name,
										newChMem.Groups[ gr].Descr);
				_nSentCmdCount++;

				for ( ch=0; ch<CH_COUNT; ch++) {
					if ( newChMem.Groups[ gr].Channels[ ch].IsRead) {

						// Hertz to megahertz, the unit SendCmd_WriteCh expects before converting
						// to 250 Hz steps.
						freq = newChMem.Groups[ gr].Channels[ ch].Freq / 1000000.0;
						SendCmd_WriteCh( gr, ch, newChMem.Groups[ gr].Channels[ ch].Flags, freq);
						_nSentCmdCount++;
					}
				}
			}
			// Replies that arrived during the loop could not finish the write, so this one check
			// after clearing the flag completes it when every reply is already in.
			_chMemSending = false;
			CheckForActivityCompleted();
		}

		/// <summary>
		/// Writes the given ChMem, not _chMem: headers of groups marked read, and channels marked
		/// read whose frequency passes the optional checks. A channel that fails is skipped
		/// silently and not counted, so completion waits only for commands actually sent.
		/// </summary>
		public void WriteChMem( ChMem chMem, bool checkValues) {
			double freq;
			double minFreq = 0, maxFreq = 0, freqStep = 0;
			bool validFreq;
			int gr, ch;

			// First check values
			if ( _rx.Length > 0 && checkValues) {
				minFreq = _rx[ 0].RxConfig.MinFreqMHz * 1e6;
				maxFreq = _rx[ 0].RxConfig.MaxFreqMHz * 1e6;
				freqStep = _rx[ 0].RxConfig.PllStepHz;
			}

			base.OnActivity( 0, 1, "Writing channels memory...");

			_chMemWriting = true;
			_chMemSending = true;
			_nSentCmdCount = 0;
			_nRecRespCount = 0;
			
			for ( gr=0; gr<WDevice._grCount; gr++) {
				if ( chMem.Groups[ gr].IsRead) {
					SendCmd_WriteGrHeader( gr,
											chMem.Groups[ gr].IsLocked,
											chMem.Groups[ gr].IsHidden,
											chMem.Groups[ gr].Name,
											chMem.Groups[ gr].Descr);
					_nSentCmdCount++;
				}

				for ( ch=0; ch<WDevice._chCount; ch++) {
					if ( chMem.Groups[ gr].Channels[ ch].IsRead) {

						freq = chMem.Groups[ gr].Channels[ ch].Freq;
						validFreq = true;
						if ( checkValues) {
							if ( freq < minFreq) {
								validFreq = false;
							} else if ( freq > maxFreq) {
								validFreq = false;
							} else {
								// The hertz value is rounded to a whole number before the step
								// test: 470,125,000 Hz with a 25,000 Hz step passes.
								if ( Math.Round( freq, 0) % freqStep != 0) {
									validFreq = false;
								}
							}
						}

						if ( validFreq) { 
							// Sent in megahertz rounded to three decimals: 470,125,000 Hz goes out
							// as 470.125.
							SendCmd_WriteCh( gr, ch, chMem.Groups[ gr].Channels[ ch].Flags, Math.Round( freq / 1e6, 3));
							_nSentCmdCount++;
						}
					}
				}
			}
			// Same closing step as WriteChMemFromWDF: stop guarding, then check once in case every
			// reply already arrived.
			_chMemSending = false;
			CheckForActivityCompleted();
		}	// end WriteChMem()
	
		#endregion Channel dialog

		/// <summary>
		/// Makes two passes over a WDF file. The first validates every group name and channel
		/// frequency and throws on the first problem, so nothing is sent for a file that fails. The
		/// second sends group headers and channel writes directly, without the progress counters or
		/// the AllChMemWritten event used by the other write paths.
		/// </summary>
		public void SaveChMemFromWDF( string fname) {
			IniFile ini = new IniFile( fname);
			string section, key, s, gname;
			double freq, maxFreq, minFreq, freqMHz;
			double freqHz;
			int gr, ch, rx;
			bool isHidden;
			bool isLocked;
			
			base.OnActivity( 0, 1, "Reading wdf file...");

			if ( _config.RxNum == 2) {
				minFreq = Math.Max( _rx[ 0].RxConfig.MinFreqMHz, _rx[ 1].RxConfig.MinFreqMHz);
				maxFreq = Math.Min( _rx[ 0].RxConfig.MaxFreqMHz, _rx[ 1].RxConfig.MaxFreqMHz);
			} else {
				minFreq = _rx[ 0].RxConfig.MinFreqMHz;
				maxFreq = _rx[ 0].RxConfig.MaxFreqMHz;
			}

			/*
			 * Check all frequency values
			 */
			for ( gr=0; gr<WDevice._grCount; gr++) {
				section = string.Format( "GROUP{0:D2}", gr);

				gname = ini.IniReadValue( section, "NAME");
				// Here an over-long name rejects the whole file instead of being truncated.
				if ( gname.Length > 8) {
					s = string.Format( "Group {0:D2} name too long (max {1} characters)", gr, 8);    
					throw new Exception( s);
				}

				for ( ch=0; ch<CH_COUNT; ch++) {
					key = string.Format( "CH{0:D2}", ch);
					s = ini.IniReadValue( section, key);
					if ( !string.IsNullOrEmpty( s)) {
						freq = Convert.ToDouble( s);
						freqMHz = freq / 1000.0;
						if ( freqMHz < minFreq) {
							s = string.Format( "GROUP = {0}, CH = {1}, Freq = {2} MHz.\n", gr, ch, freqMHz);
							// The message quotes each receiver's own limit, while the test uses
							// the combined limit chosen above.
							if ( _config.RxNum == 2) {
								s += string.Format("Frequency value is less than min of RX1 and RX2 [{0} - {1} MHz] minimum frequency.",_rx[0].RxConfig.MinFreqMHz, _rx[1].RxConfig.MinFreqMHz);
							} else {
								s += string.Format("Frequency value is less than min of RX1 [{0} MHz] minimum frequency.",_rx[0].RxConfig.MinFreqMHz);
							}
							throw new Exception ( s);
						}

						if ( freqMHz > maxFreq) {
							s = string.Format( "GROUP = {0}, CH = {1}, Freq = {2} MHz.\n", gr, ch, freqMHz);
							if ( _config.RxNum == 2) {
								s += string.Format("Frequency value is greater than max of RX1 and RX2 [{0} - {1} MHz] maximum frequency.",_rx[0].RxConfig.MaxFreqMHz, _rx[1].RxConfig.MaxFreqMHz);
							} else {
								s += string.Format("Frequency value is greater than max of RX1 [{0} MHz] maximum frequency.",_rx[0].RxConfig.MaxFreqMHz);
							}
							throw new Exception ( s);
						}

						// Hertz as a double; the step test below is a floating-point remainder
						// against each receiver's PLL step.
						freqHz = freq * 1000.0;

						for ( rx=0; rx<_config.RxNum; rx++) {
							if ( freqHz % _rx[ rx].RxConfig.PllStepHz != 0) {
								s = string.Format( "GROUP = {0}, CH = {1}, Freq = {2} KHz.\n", gr, ch, freqHz / 1000.0);
								s += string.Format( "Frequency value is not multiple of RX{0} Pll Step [{1} Hz]", rx, _rx[ rx].RxConfig.PllStepHz);
								throw new Exception( s);
							}
						}
					}
				}

				base.OnActivity( gr, WDevice._grCount, "Reading wdf file...");
			}


			/*
			 * Now write memory
			 */
			for ( gr=0; gr<WDevice._grCount; gr++) {
				section = string.Format( "GROUP{0:D2}", gr);

				// A header is written only when the file gives a non-empty NAME; otherwise the
				// cached name is copied into gname and no header is sent for that group.
				bool isRead = false;
				
				gname = ini.IniReadValue( section, "NAME");
				if ( gname == "") {
					gname = _chMem.Groups[ gr].Name;
				}
				else {
					isRead = true;
				}

				isHidden = ChMem.IsHidden( ini.IniReadValue( section, "HIDDEN"));
				isLocked = ChMem.IsHidden( ini.IniReadValue( section, "LOCK"));
				
				if ( isRead) {
					// The description is always sent empty, giving the 10-byte header payload.
					SendCmd_WriteGrHeader( gr, isLocked, isHidden, gname, "");
				}

				for ( ch=0; ch<CH_COUNT; ch++) {
					key = string.Format( "CH{0:D2}", ch);
					s = ini.IniReadValue( section, key);

					if ( !string.IsNullOrEmpty( s)) {
						freq = Convert.ToDouble( s);
						freqMHz = freq / 1000.0;

						// The flags byte is the constant 3, both of the bits SendCmd_WriteCh
						// keeps.
						SendCmd_WriteCh( gr, ch, 3, freqMHz);
					}
				}
			}

		}	// end SaveChMemFromWDF()




		#region Receiver dialog

		/// <summary>
		/// The reply is used only when it is exactly 4 bytes; during a browse it starts the
		/// per-receiver reads.
		/// </summary>
		public void SendCmd_ReadConfig() {
			Send( WBMsg.Create( WBMsg.CMD.GET_CONFIG, 0, null));
		}

		/** RX power mode */

		public void SendCmd_ReadRxPower() {
			// Device-wide commands are addressed to 0; receiver commands pass the RxAd value
			// instead. A command with null data reads, the same command with a payload writes.
			Send( WBMsg.Create( WBMsg.CMD.RX_POWER, 0, null));
		}

		public void SendCmd_WriteRxPower( RxPowerMode sel) {
			byte[] data = new byte[ 1];

			data[ 0] = (byte)sel;

			Send( WBMsg.Create( WBMsg.CMD.RX_POWER, 0, data));
		}

		/** LCD */

		public void SendCmd_ReadDisplay() {
			Send( WBMsg.Create( WBMsg.CMD.DISP, 0, null));
		}

		/// <summary>
		/// Two raw bytes, contrast then timeout, the same order in which the DISP reply is decoded.
		/// </summary>
		public void SendCmd_WriteDisplay( byte contrast, byte timeout) {
			byte[] data = new byte[ 2];

			data[ 0] = contrast;
			data[ 1] = timeout;

			Send( WBMsg.Create( WBMsg.CMD.DISP, 0, data));
		}
		
		/** HP Config (Headphone) */

		public void SendCmd_ReadHpConfig() {
			Send( WBMsg.Create( WBMsg.CMD.HP_CONF, 0, null));
		}

		/// <summary>
		/// vol is cast straight to a byte, so -10 goes out as 0xF6 and the reply reads it back as
		/// the sbyte -10.
		/// </summary>
		public void SendCmd_WriteHpConfig( int vol, HpRxSel rxSel, HpSigSel sigSel) {
			byte[] data = new byte[ 3];

			data[ 0] = (byte)vol;
			data[ 1] = (byte)rxSel;
			data[ 2] = (byte)sigSel;

			Send( WBMsg.Create( WBMsg.CMD.HP_CONF, 0, data));
		}

		/** Line Input Level Mode */

		public void SendCmd_ReadLineMode() {
			Send( WBMsg.Create( WBMsg.CMD.LINE_MODE, 0, null));
		}

		/// <summary>
		/// Convert.ToByte turns true into 1 and false into 0.
		/// </summary>
		public void SendCmd_WriteLineMode( bool analog) {
			byte[] data = new byte[ 1];

			data[ 0] = Convert.ToByte( analog);

			Send( WBMsg.Create( WBMsg.CMD.LINE_MODE, 0, data));
		}

		
		/** Nr Config */

		public void SendCmd_ReadNrEnum() {
			// Asks for the Nr option list; the reply is a 32-byte bit mask that RxMsg expands into
			// _availableNr.
			byte[] data = new byte[ 1];

			data[ 0] = (byte)WBMsg.AvailableOption.Nr;

			Send( WBMsg.Create( WBMsg.CMD.AVAILABLE_OPT, 0, data));
		}

		#endregion Receiver dialog



		/** Groups */

		public void SendCmd_ReadGrHeader( int gr) {
			// The group number goes out as one byte; the reply is decoded by the GR_MEM branch of
			// RxMsg.
			byte[] data = new byte[ 1];

			data[ 0] = (byte)gr;

			Send( WBMsg.Create( WBMsg.CMD.GR_MEM, 0, data));
		}

		/// <summary>
		/// The payload is 10 bytes plus the description: group number, state byte, 8 name bytes
		/// padded with spaces, then the description with no padding. Names over 8 or descriptions
		/// over 32 characters throw before anything is sent. Each char is cast to byte, so only its
		/// low 8 bits go out.
		/// </summary>
		public void SendCmd_WriteGrHeader( int gr, bool locked, bool hidden, string name, string descr) {
			byte[] data;
			int i, j;

			if ( name.Length > 8)
				throw new Exception( string.Format( "Group name length exedes {0} chars", 8));

			if ( descr.Length > 32)
				throw new Exception( string.Format( "Group description length exedes {0} chars", 32));

			data = new byte[ 10 + descr.Length];

			data[ 0] = (byte)gr;

			/*
			 * Byte 1 group state
			 */
			data[ 1] = 0x03;
			/* Bit 0 cleared: group hidden */
			if ( hidden)
				data[ 1] &= 0xFE;
			/* Bit 1 cleared: group locked */
			if ( locked)
				data[ 1] &= 0xFD;

			/*
			 * Byte 2-9 group name, padded with spaces
			 */
			j = Math.Min( 8, name.Length);
			for ( i=0; i<j; i++)
				data[ 2+i] = (byte)name[ i];
			for ( i=j; i<8; i++)
				data[ 2+i] = (byte)' ';

			/*
			 * Byte 10-41 group description
			 */
			if ( descr.Length > 0) {
				for ( i=0; i<descr.Length; i++)
					data[ 10+i] = (byte)descr[ i];
			}

			Send( WBMsg.Create( WBMsg.CMD.GR_MEM, 0, data));
		}

		/// <summary>
		/// Public wrapper that always sends an empty description, so the payload is 10 bytes.
		/// </summary>
		public void WriteGrHeader( int gr, bool locked, bool hidden, string name) {
			SendCmd_WriteGrHeader( gr, locked, hidden, name, "");
		}


		/** Channels */

		public void SendCmd_ReadCh( int gr, int ch) {
			// Group and channel as single bytes; the 6-byte reply is handled in the READ_CH branch
			// of RxMsg.
			byte[] data = new byte[ 2];

			data[ 0] = (byte)gr;
			data[ 1] = (byte)ch;

			Send( WBMsg.Create( WBMsg.CMD.READ_CH, 0, data));
		}

		/// <summary>
		/// freq is in MHz and becomes 250 Hz units sent as three bytes, low byte first: 470.125 ×
		/// 4000 = 1,880,500 = 0x1CB1B4, sent as B4 B1 1C. Anything above 0xFFFFFF loses its top
		/// bits. Only flag bits 0 and 1 are kept. A write uses the READ_CH command with this 6-byte
		/// payload; a read uses the 2-byte one.
		/// </summary>
		public void SendCmd_WriteCh( int gr, int ch, byte flags, double freq) {
			byte[] data = new byte[ 6];

			data[ 0] = (byte)gr;
			data[ 1] = (byte)ch;
			data[ 2] = (byte)( flags & 0x03);

			/* 1/4 KHz resolution */
			int ifreq = (int)( (decimal)freq * 4000);

			data[ 3] = (byte)( ( ifreq & 0x0000FF));
			data[ 4] = (byte)( ( ifreq & 0x00FF00) >> 8);
			data[ 5] = (byte)( ( ifreq & 0xFF0000) >> 16);

			Send( WBMsg.Create( WBMsg.CMD.READ_CH, 0, data));
		}




		/** Spectrum Scan */

		public void SendCmd_StartRemoteScan( RxAd ad, double start, double stop, double step, int timeout) {
			SendCmd_WriteRssiDetector( ad, RssiDetector.Max);

			byte[] data = new byte[ 11];

			/* 250 Hz resolution */
			int temp = (int)Math.Round( start * 1e6 / FREQ_BASE_UNIT_HZ, 0);
			data[ 0] = (byte)( ( temp & 0x0000FF));
			data[ 1] = (byte)( ( temp & 0x00FF00) >> 8);
			data[ 2] = (byte)( ( temp & 0xFF0000) >> 16);

			temp = (int)Math.Round( stop * 1e6 / FREQ_BASE_UNIT_HZ, 0);
			data[ 3] = (byte)( ( temp & 0x0000FF));
			data[ 4] = (byte)( ( temp & 0x00FF00) >> 8);
			data[ 5] = (byte)( ( temp & 0xFF0000) >> 16);

			// Unlike start and stop, step is already in hertz: 25,000 Hz gives 100 units.
			temp = (int)Math.Round( step / FREQ_BASE_UNIT_HZ, 0);
			data[ 6] = (byte)( ( temp & 0x0000FF));
			data[ 7] = (byte)( ( temp & 0x00FF00) >> 8);
			data[ 8] = (byte)( ( temp & 0xFF0000) >> 16);

			// Timeout goes out low byte first; bits above the second byte are dropped.
			data[ 9]  = (byte)( ( timeout & 0x000000FF));
			data[ 10] = (byte)( ( timeout & 0x0000FF00) >> 8);

			Send( WBMsg.Create( WBMsg.CMD.REMOTE_SCAN, (byte)ad, data));
		}


		/// <summary>
		/// Sends the same 11-byte layout with every byte zero, then restores the Single detector
		/// that StartRemoteScan replaced.
		/// </summary>
		public void SendCmd_StopRemoteScan( RxAd ad) {
			byte[] data = new byte[ 11];

			Send( WBMsg.Create( WBMsg.CMD.REMOTE_SCAN, (byte)ad, data));
			SendCmd_WriteRssiDetector( ad, RssiDetector.Single);
		}


		/** Receiver */

		public void SendCmd_ReadStatus( RxAd ad) {
			Send( WBMsg.Create( WBMsg.CMD.GET_STATUS, (byte)ad, null));
		}

		/// <summary>
		/// The name is cut to RX_NAME_LENGTH characters and not padded, so a short name gives a
		/// shorter payload; each char keeps only its low 8 bits.
		/// </summary>
		public void SendCmd_WriteName( RxAd ad, string name) {
			int num = Math.Min( name.Length, RX_NAME_LENGTH);
			byte[] data = new byte[ num];

			for ( int i=0; i<num; i++) {
				data[ i] = (byte)name[ i];
			}

			Send( WBMsg.Create( WBMsg.CMD.NAME, (byte)ad, data));
		}

		public void SendCmd_ReadName( RxAd ad) {
			Send( WBMsg.Create( WBMsg.CMD.NAME, (byte)ad, null));
		}

		public void SendCmd_ReadRxConfig( RxAd ad) {
			Send( WBMsg.Create( WBMsg.CMD.RX_CONFIG, (byte)ad, null));
		}


		/** Tune Channel Number */

		public void SendCmd_ReadTuneCh( RxAd ad) {
			Send( WBMsg.Create( WBMsg.CMD.RX_TUNE_CH_NUM, (byte)ad, null));
		}

		/// <summary>
		/// Group and channel to tune, one byte each, addressed to one receiver.
		/// </summary>
		public void SendCmd_WriteTuneCh( RxAd ad, int gr, int ch) {
			byte[] data = new byte[ 2];

			data[ 0] = (byte)gr;
			data[ 1] = (byte)ch;

			Send( WBMsg.Create( WBMsg.CMD.RX_TUNE_CH_NUM, (byte)ad, data));
		}




		/** Nr Select */

		public void SendCmd_ReadSelectedNr( RxAd ad) {
			byte[] data = new byte[ 1];

			data[ 0] = (byte)WBMsg.AvailableOption.NrSelected;

			Send( WBMsg.Create( WBMsg.CMD.AVAILABLE_OPT, (byte)ad, data));
		}

		/// <summary>
		/// index is a position in _availableNr as filled by the last Nr option reply; the byte sent
		/// is that entry's NrIndex, not the position itself.
		/// </summary>
		public void SendCmd_WriteSelectNr( RxAd ad, int index) {
			byte[] data = new byte[ 2];
			Nr n = (Nr)_availableNr[ index];

			data[ 0] = (byte)WBMsg.AvailableOption.NrSelected;
			data[ 1] = (byte)n.NrIndex;

			Send( WBMsg.Create( WBMsg.CMD.AVAILABLE_OPT, (byte)ad, data));
		}


		/** Squelch */

		public void SendCmd_ReadSquelch( RxAd ad) {
			Send( WBMsg.Create( WBMsg.CMD.SQUELCH, (byte)ad, null));
		}

		/// <summary>
		/// The squelch index goes out as a single byte.
		/// </summary>
		public void SendCmd_WriteSquelch( RxAd ad, int index) {
			byte[] data = new byte[ 1];

			data[ 0] = (byte)index;

			Send( WBMsg.Create( WBMsg.CMD.SQUELCH, (byte)ad, data));
		}




		/** Tone Squelch */

		public void SendCmd_ReadToneSquelch( RxAd ad) {
			Send( WBMsg.Create( WBMsg.CMD.TSQUELCH, (byte)ad, null));
		}

		/// <summary>
		/// Without a config only the tone-squelch byte is sent; with one, the config's two bytes
		/// follow it.
		/// </summary>
		public void SendCmd_WriteToneSquelch( RxAd ad, MCR42Rx.TSQ tsq, MCR42Rx.TsqConfig config) {
			byte[] data;

			if ( config != null)
				data = new byte[ 3];
			else
				data = new byte[ 1];

			data[ 0] = (byte)tsq;
			if ( config != null) {
				data[ 1] = config.Byte0;
				data[ 2] = config.Byte1;
			}

			Send( WBMsg.Create( WBMsg.CMD.TSQUELCH, (byte)ad, data));
		}



		/** Signal Inversion  */

		public void SendCmd_ReadSigInversion( RxAd ad) {
			Send( WBMsg.Create( WBMsg.CMD.SIGNAL_INVERT, (byte)ad, null));
		}

		/// <summary>
		/// Convert.ToByte sends 1 for inverted and 0 otherwise.
		/// </summary>
		public void SendCmd_WriteSigInversion( RxAd ad, bool invert) {
			byte[] data = new byte[ 1];

			data[ 0] = Convert.ToByte( invert);

			Send( WBMsg.Create( WBMsg.CMD.SIGNAL_INVERT, (byte)ad, data));
		}


		/** Analog com level */

		public void SendCmd_ReadComLevel( RxAd ad) {
			Send( WBMsg.Create( WBMsg.CMD.COM_LEVEL, (byte)ad, null));
		}

		/// <summary>
		/// The level is sent as a signed byte: -6 becomes 0xFA, and values outside -128 to 127 wrap
		/// around.
		/// </summary>
		public void SendCmd_WriteComLevel( RxAd ad, int dbu) {
			byte[] data = new byte[ 1];

			data[ 0] = (byte)(sbyte)dbu;

			Send( WBMsg.Create( WBMsg.CMD.COM_LEVEL, (byte)ad, data));
		}


		/** Analog line level */

		public void SendCmd_ReadLineLevel( RxAd ad) {
			Send( WBMsg.Create( WBMsg.CMD.LINE_LEVEL, (byte)ad, null));
		}

		/// <summary>
		/// Same signed-byte encoding as the com level.
		/// </summary>
		public void SendCmd_WriteLineLevel( RxAd ad, int dbu) {
			byte[] data = new byte[ 1];

			data[ 0] = (byte)(sbyte)dbu;

			Send( WBMsg.Create( WBMsg.CMD.LINE_LEVEL, (byte)ad, data));
		}


		/** AES3 DAT level */

		public void SendCmd_ReadAes3Level( RxAd ad) {
			Send( WBMsg.Create( WBMsg.CMD.DAT_LEVEL, (byte)ad, null));
		}

		/// <summary>
		/// Same signed-byte encoding, in dBFS.
		/// </summary>
		public void SendCmd_WriteAes3Level( RxAd ad, int dbfs) {
			byte[] data = new byte[ 1];

			data[ 0] = (byte)(sbyte)dbfs;

			Send( WBMsg.Create( WBMsg.CMD.DAT_LEVEL, (byte)ad, data));
		}

		

		/** Tune Frequency */
		
		public void SendCmd_ReadTuneFreq( RxAd ad) {
			Send( WBMsg.Create( WBMsg.CMD.READ_FREQ, (byte)ad, null));
		}

		/// <summary>
		/// Same 250 Hz, three-byte encoding as SendCmd_WriteCh, with freq in MHz.
		/// </summary>
		public void SendCmd_WriteTuneFreq( RxAd ad, double freq) {
			byte[] data = new byte[ 3];

			/* 1/4 KHz resolution */
			int ifreq = (int)( (decimal)freq * 4000);

			data[ 0] = (byte)( ( ifreq & 0x0000FF));
			data[ 1] = (byte)( ( ifreq & 0x00FF00) >> 8);
			data[ 2] = (byte)( ( ifreq & 0xFF0000) >> 16);

			Send( WBMsg.Create( WBMsg.CMD.READ_FREQ, (byte)ad, data));
		}


		/** Calibration Tone */
		
		public void SendCmd_ReadCalTone( RxAd ad) {
			Send( WBMsg.Create( WBMsg.CMD.CAL_TONE, (byte)ad, null));
		}

		/// <summary>
		/// Sends the RxTone flag to switch the tone on and None to switch it off.
		/// </summary>
		public void SendCmd_WriteCalTone( RxAd ad, bool on) {
			byte[] data = new byte[ 1];

			if ( on)
				data[ 0] = (byte)WBMsg.Flags.RxTone;
			else
				data[ 0] = (byte)WBMsg.Flags.None;

			Send( WBMsg.Create( WBMsg.CMD.CAL_TONE, (byte)ad, data));
		}




		/** RSSI detector */
		
		public void SendCmd_ReadRssiDetector( RxAd ad) {
			Send( WBMsg.Create( WBMsg.CMD.RSSI_DETECT, (byte)ad, null));
		}

		/// <summary>
		/// The detector value goes out as one byte; StartRemoteScan and StopRemoteScan switch it
		/// around a scan.
		/// </summary>
		public void SendCmd_WriteRssiDetector( RxAd ad, RssiDetector detector) {
			byte[] data = new byte[ 1];

			data[ 0] = (byte)detector;

			Send( WBMsg.Create( WBMsg.CMD.RSSI_DETECT, (byte)ad, data));
		}




		/**
		  * Allows to save device settings in preset memory
		  */
		public void SendCmd_SavePreset( int index) {
			byte[] data = new byte[ 2];

			data[ 0] = (byte)WBMsg.OpCode.Store;
			data[ 1] = (byte)index;

			Send( WBMsg.Create( WBMsg.CMD.PRESET, 0, data));
		}

		/**
		  * Allows to load device settings from preset memory
		  */
		public void SendCmd_LoadPreset( int index) {
			byte[] data = new byte[ 2];

			data[ 0] = (byte)WBMsg.OpCode.Load;
			data[ 1] = (byte)index;

			Send( WBMsg.Create( WBMsg.CMD.PRESET, 0, data));
		}


		/** Factory Specific Commands ******************************************************************/

		public void SendCmd_ReadDebugID () {
			// Debug commands carry their sub-command in the first payload byte, and RxMsg switches
			// on that byte to decode the reply.
			byte[] data = new byte[ 1];

			data[ 0] = (byte)WBMsg.DebugSubCommand.ModelId;

			Send( WBMsg.Create( WBMsg.CMD.DEBUG, 0, data));
		}

		/// <summary>
		/// Model text cut or space-padded to 7 bytes at positions 1 to 7, then option, hardware
		/// revision and class at 8 to 10; the ModelId reply is decoded from the same positions.
		/// </summary>
		public void SendCmd_WriteDebugID( WDevice.ID id) {
			int i;
			byte[] data = new byte[ 1 + WDevice.ID.ID_MSG_SIZE];

			data[ 0] = (byte)WBMsg.DebugSubCommand.ModelId;
			
			int j = Math.Min( id.Model.Length, 7);
			for ( i=0; i<j; i++)
				data[ 1+i] = (byte)id.Model[i];
			for ( i=j; i<7; i++)
				data[ 1+i] = (byte)' ';

			data[ 8]  = (byte)id.Option;
			data[ 9]  = id.HWRev;
			data[ 10] = id.HWClass;

			Send( WBMsg.Create( WBMsg.CMD.DEBUG, 0, data));
		}


		public void SendCmd_ReadDebugSerial () {
			byte[] data = new byte[ 1];

			data[ 0] = (byte)WBMsg.DebugSubCommand.Serial;

			Send( WBMsg.Create( WBMsg.CMD.DEBUG, 0, data));
		}


		/// <summary>
		/// Serial text cut or space-padded to 16 bytes after the sub-command byte, giving a 17-byte
		/// payload.
		/// </summary>
		public void SendCmd_WriteDebugSerial( string serial) {
			int i;
			byte[] data = new byte[ 17];

			data[ 0] = (byte)WBMsg.DebugSubCommand.Serial;

			int j = Math.Min( 16, serial.Length);
			for ( i=0; i<j; i++)
				data[ 1+i] = (byte)serial[i];
			for ( i=j; i<16; i++)
				data[ 1+i] = (byte)' ';

			Send( WBMsg.Create( WBMsg.CMD.DEBUG, 0, data));
		}


		/** EEPROM memory data exhange */

		public void SendCmd_ReadRfMemPll( RxAd ad) {
            byte[] data = new byte[ 1];

			data[ 0] = (byte)RfMem.MemType.PLL;

			Send( WBMsg.Create( WBMsg.CMD.DEBUG, (byte)ad, data));
		}

		/// <summary>
		/// Takes the first two BitConverter bytes of MinFreq, MaxFreq and RDiv and four of xTal, in
		/// the machine's byte order, matching the BitConverter reads in the PLL reply.
		/// </summary>
		public void SendCmd_WriteRfMemPll( RxAd ad, PllSetup pllSetup) {

            byte[] data = new byte[ 11];

			data[ 0] = (byte)RfMem.MemType.PLL;

			byte[] array;
			array = BitConverter.GetBytes( pllSetup.MinFreq);
			data[ 1] = array[ 0];
			data[ 2] = array[ 1];

			array = BitConverter.GetBytes( pllSetup.MaxFreq);
			data[ 3] = array[ 0];
			data[ 4] = array[ 1];

			array = BitConverter.GetBytes( pllSetup.xTal);
			data[ 5] = array[ 0];
			data[ 6] = array[ 1];
			data[ 7] = array[ 2];
			data[ 8] = array[ 3];

			array = BitConverter.GetBytes( pllSetup.RDiv);
			data[ 9]  = array[ 0];
			data[ 10] = array[ 1];

			Send( WBMsg.Create( WBMsg.CMD.DEBUG, (byte)ad, data));
		}


		/// <summary>
		/// The reply is stored only when it is exactly 3 bytes: type, gain A, gain B.
		/// </summary>
		public void SendCmd_ReadCodecGainMem( RxAd ad) {
			byte[] data = new byte[ 1];

			data[ 0] = (byte)RfMem.MemType.GAIN;

			Send( WBMsg.Create( WBMsg.CMD.DEBUG, (byte)ad, data));
		}

		public void SendCmd_WriteCodecGainMem( RxAd ad, byte gainA, byte gainB) {
			byte[] data = new byte[ 3];

			data[ 0] = (byte)RfMem.MemType.GAIN;
			data[ 1] = gainA;
			data[ 2] = gainB;

			Send( WBMsg.Create( WBMsg.CMD.DEBUG, (byte)ad, data));
		}


		/// <summary>
		/// Uses the CodecGainCtrl sub-command, not the GAIN memory type; its reply is accepted and
		/// ignored.
		/// </summary>
		public void SendCmd_WriteCodecGainCtrl( RxAd ad, byte gainA, byte gainB) {
			byte[] data = new byte[ 3];

			data[ 0] = (byte)WBMsg.DebugSubCommand.CodecGainCtrl;
			data[ 1] = gainA;
			data[ 2] = gainB;

			Send( WBMsg.Create( WBMsg.CMD.DEBUG, (byte)ad, data));
		}

		/// <summary>
		/// Index selects one RSSI calibration point; the reply fills that entry of the receiver's
		/// dBuV table.
		/// </summary>
		public void SendCmd_ReadRfMemRssiDbuV( RxAd ad, int index) {
			byte[] data = new byte[ 2];

			data[ 0] = (byte)RfMem.MemType.RSSI_DBUV;
			data[ 1] = (byte)index;

			Send( WBMsg.Create( WBMsg.CMD.DEBUG, (byte)ad, data));
		}

		/// <summary>
		/// dBuV is signed and cast to a byte, so -5 goes out as 0xFB.
		/// </summary>
		public void SendCmd_WriteRfMemRssiDbuV( RxAd ad, int index, sbyte dbUv) {
            byte[] data = new byte[ 3];

			data[ 0] = (byte)RfMem.MemType.RSSI_DBUV;
			data[ 1] = (byte)index;
			data[ 2] = (byte)dbUv;

			Send( WBMsg.Create( WBMsg.CMD.DEBUG, (byte)ad, data));
		}

		/// <summary>
		/// The 4-byte reply fills both ADC columns of that calibration point.
		/// </summary>
		public void SendCmd_ReadRfMemRssiAdc( RxAd ad, int index) {
			byte[] data = new byte[ 2];

			data[ 0] = (byte)RfMem.MemType.RSSI_ADC;
			data[ 1] = (byte)index;

			Send( WBMsg.Create( WBMsg.CMD.DEBUG, (byte)ad, data));
		}

		/// <summary>
		/// Two ADC bytes, one per receive path, after the type and index bytes.
		/// </summary>
		public void SendCmd_WriteRfMemRssiAdc( RxAd ad, int index, byte rxA, byte rxB) {
			byte[] data = new byte[ 4];

			data[ 0] = (byte)RfMem.MemType.RSSI_ADC;
			data[ 1] = (byte)index;
			data[ 2] = rxA;
			data[ 3] = rxB;

			Send( WBMsg.Create( WBMsg.CMD.DEBUG, (byte)ad, data));
		}







		/// <summary>
		/// The 4-byte reply fills one entry of the receiver's filter frequency table.
		/// </summary>
		public void SendCmd_ReadRfMemFilterFreq( RxAd ad, int index) {
			byte[] data = new byte[ 2];

			data[ 0] = (byte)RfMem.MemType.RF_FILTER_FREQ;
			data[ 1] = (byte)index;

			Send( WBMsg.Create( WBMsg.CMD.DEBUG, (byte)ad, data));
		}

		/// <summary>
		/// The 16-bit frequency goes out as its two BitConverter bytes, in the machine's byte
		/// order.
		/// </summary>
		public void SendCmd_WriteRfMemFilterFreq( RxAd ad, int index, short freq) {
			byte[] data = new byte[ 4];

			data[ 0] = (byte)RfMem.MemType.RF_FILTER_FREQ;
			data[ 1] = (byte)index;
			byte[] array = BitConverter.GetBytes( freq);
			data[ 2] = array[ 0];
			data[ 3] = array[ 1];

			Send( WBMsg.Create( WBMsg.CMD.DEBUG, (byte)ad, data));
		}


		/// <summary>
		/// The 6-byte reply fills the two DAC bytes for each receive path at that index.
		/// </summary>
		public void SendCmd_ReadRfMemFilterDac( RxAd ad, int index) {
			byte[] data = new byte[ 2];

			data[ 0] = (byte)RfMem.MemType.RF_FLTER_DAC;
			data[ 1] = (byte)index;

			Send( WBMsg.Create( WBMsg.CMD.DEBUG, (byte)ad, data));
		}

		/// <summary>
		/// Two DAC bytes for path A then two for path B, the order in which the reply is decoded.
		/// </summary>
		public void SendCmd_WriteRfMemFilterDac( RxAd ad, int index, RfFilter.RfFilterDac dac) {
			byte[] data = new byte[ 6];

			data[ 0] = (byte)RfMem.MemType.RF_FLTER_DAC;
			data[ 1] = (byte)index;
			data[ 2] = dac.DacRxA[ 0];
			data[ 3] = dac.DacRxA[ 1];
			data[ 4] = dac.DacRxB[ 0];
			data[ 5] = dac.DacRxB[ 1];

			Send( WBMsg.Create( WBMsg.CMD.DEBUG, (byte)ad, data));
		}

		/// <summary>
		/// Same DAC bytes without an index, under the RfMemFilterDacCtrl sub-command; its reply is
		/// ignored.
		/// </summary>
		public void SendCmd_WriteRfMemFilterDacCtrl( RxAd ad, RfFilter.RfFilterDac dac) {
			byte[] data = new byte[ 5];

			data[ 0] = (byte)WBMsg.DebugSubCommand.RfMemFilterDacCtrl;
			data[ 1] = dac.DacRxA[ 0];
			data[ 2] = dac.DacRxA[ 1];
			data[ 3] = dac.DacRxB[ 0];
			data[ 4] = dac.DacRxB[ 1];

			Send( WBMsg.Create( WBMsg.CMD.DEBUG, (byte)ad, data));
		}



		/** RSSI ADC */

		public void SendCmd_ReadRssiAdc( RxAd ad) {
			byte[] data = new byte[ 1];

			data[ 0] = (byte)WBMsg.DebugSubCommand.RssiAdc;

			Send( WBMsg.Create( WBMsg.CMD.DEBUG, (byte)ad, data));
		}


		/** Switch to DSP DEBUG protocol */

		public void SendCmd_SwitchToDspDebugProtocol() {
			byte[] data = new byte[ 1];

			data[ 0] = (byte)WBMsg.DebugSubCommand.SwitchToDspDebugProtocol;

			Send( WBMsg.Create( WBMsg.CMD.DEBUG, 0, data));
        }


        /** Timer */

        public void SendCmd_ReadTimerTick() {
            byte[] data = new byte[1];

            data[0] = (byte)WBMsg.DebugSubCommand.ReadTimer;

            Send(WBMsg.Create(WBMsg.CMD.DEBUG, 0, data));
        }

		/**
		  * Read info header of copy area 
		  */
		public void SendCmd_ReadCopyAreaHeader( MemIdx memIdx) {
			byte[] data = new byte[ 2];

			data[ 0] = (byte)WBMsg.DebugSubCommand.MemHeaderMsg;
			data[ 1] = (byte)memIdx;

			Send( WBMsg.Create( WBMsg.CMD.DEBUG, 0, data));
		}



        /** Diversity */

        public void SendCmd_WriteDiversityCtrl(RxAd ad, bool autoDiversity, DiversitySel sel)
        {
            byte[] data = new byte[3];

            data[0] = (byte)WBMsg.DebugSubCommand.Diversity;
			data[1] = autoDiversity ? (byte)1 : (byte)0;
            data[2] = (byte)sel;

            Send(WBMsg.Create(WBMsg.CMD.DEBUG, (byte)ad, data));
		}

        /// <summary>
        /// The 3-byte reply sets the device-wide auto flag and the source receiver's selection.
        /// </summary>
        public void SendCmd_ReadDiversityCtrl(RxAd ad)
        {
            byte[] data = new byte[1];

            data[0] = (byte)WBMsg.DebugSubCommand.Diversity;

            Send(WBMsg.Create(WBMsg.CMD.DEBUG, (byte)ad, data));
        }



		/// <summary>
		/// The reply raises RssiCalibrationCompleted without any payload check.
		/// </summary>
		public void SendCmd_WriteDebugRssiCalibration( byte index, byte rxMask) {
			byte[] data = new byte[ 3];

			data[ 0] = (byte)WBMsg.DebugSubCommand.RssiRxCalibration;
			data[ 1] = index;
			data[ 2] = rxMask;

			Send( WBMsg.Create( WBMsg.CMD.DEBUG, 0, data));
		}

		public void SendCmd_ReadNrEnBitMask() {
			byte[] data = new byte[ 1];

			data[ 0] = (byte)WBMsg.DebugSubCommand.NrEnable;

			Send( WBMsg.Create( WBMsg.CMD.DEBUG, 0, data));
		}

		/// <summary>
		/// The mask must be exactly 32 bytes or this throws before sending; it is copied after the
		/// sub-command byte.
		/// </summary>
		public void SendCmd_WriteNrBitMask( byte[] mask) {
			byte[] data = new byte[ 33];
			int i;

			if ( mask.Length != NR_EN_BIT_MASK_BYTE_SIZE)
				throw new Exception( "Invalid nr enable bit mask array lenght.");


			data[ 0] = (byte)WBMsg.DebugSubCommand.NrEnable;
			for ( i=0; i<NR_EN_BIT_MASK_BYTE_SIZE; i++) {
				data[ 1+i] = mask[ i];
			}

			Send( WBMsg.Create( WBMsg.CMD.DEBUG, 0, data));
		}

		#region Event handlers

		/// <summary>
		/// Second step of the browse. In bootloader mode the device reads are skipped and the
		/// browse ends at once. Otherwise device-level reads are queued and the GET_CONFIG reply
		/// continues the chain; in Advance mode the password is sent with SendCmd_Open before the
		/// debug reads that follow it.
		/// </summary>
		private void OnBaseBrowseCompleted( object sender, EventArgs e) {
			if ( !BootloaderRunning) {

				SendCmd_ReadConfig();
				SendCmd_ReadDisplay();
				SendCmd_ReadHpConfig();
				SendCmd_ReadNrEnum();
				SendCmd_ReadLineMode();

				if ( _openMode == OpenMode.Advance) {
					base.SendCmd_Open( ADV_PSW);
					SendCmd_ReadDebugID();
					SendCmd_ReadDebugSerial();
					SendCmd_ReadNrEnBitMask();
					SendCmd_ReadCopyAreaHeader( MemIdx.ExtMb);

                    SendCmd_ReadDiversityCtrl(RxAd.Rx1);
					// RX2's diversity is read on the GET_CONFIG reply, once RxNum is known.
				}
			} else
				OnBrowseCompleted();
		}

		#endregion



		/// <summary>
		/// Single entry point for replies, hooked to the transmitter's RxByMe event. Replies with
		/// no error code are dispatched on the command; all others go to the error branch. A
		/// SystemException during decoding, such as reading past a short payload, is written to the
		/// trace and the message is dropped.
		/// </summary>
		public void RxMsg( object sender, MsgEventArgs e) {
			WBMsg m = e.Message;

			try {

				#region No ERROR responses

				if ( m.ResponseCode == WBMsg.RespCode.NONE) {
					// rx comes from the message source for every good reply; several branches
					// below index _rx with m.Header.Source directly instead.
					int rx = GetIndexFromAd( (RxAd)m.Header.Source);

					switch ( m.Command) {
						#region Base commands
							// Commands common to all devices are left to WDevice.
							case WBMsg.CMD.OPEN:
							case WBMsg.CMD.CLOSE:
							case WBMsg.CMD.ECHO:
							case WBMsg.CMD.SYSTEM:
							case WBMsg.CMD.MEM_ERASE:
							case WBMsg.CMD.MEM_READ:
							case WBMsg.CMD.MEM_WRITE:
							case WBMsg.CMD.MEM_LIB:
							case WBMsg.CMD.MEM_SET:
							case WBMsg.CMD.MEM_CRC:
							case WBMsg.CMD.COMMIT_FW:
							case WBMsg.CMD.FIRMWARE_REVISION:
							case WBMsg.CMD.DEVICE_ID:
								base.RxMsg( sender, e);
								break;
						#endregion

							// Accepted and ignored.
							case WBMsg.CMD.UPDATE_NCO_FREQ:
								break;
							case WBMsg.CMD.GET_STATUS:
								_rx[ rx].RespCmd_Status( m);
								OnDataChanged( m);
								break;
							case WBMsg.CMD.NAME:
								_rx[ rx].RespCmd_Name( m);
								OnDataChanged( m);
								break;

							case WBMsg.CMD.GET_CONFIG:
								// During a browse, receivers 0 up to RxNum - 1 are browsed by
								// casting the index to RxAd. In Advance mode with two receivers
								// the RX2 diversity is also read, then RX power is requested and
								// its reply ends the browse. Outside a browse only DataChanged is
								// raised.
								if ( m.PayloadSize == 4) {
									_config.SetFromPayload( m.Payload);
									if ( !_browsing)
										OnDataChanged( m);
									else {
										for ( int i=0; i<_config.RxNum; i++)
											BrowseReceiver( (RxAd)i);
										if ( _openMode == OpenMode.Advance && _config.RxNum == 2)
											SendCmd_ReadDiversityCtrl(RxAd.Rx2);
										SendCmd_ReadRxPower();
									}
								}
								break;
							case WBMsg.CMD.RX_CONFIG:
								_rx[ rx].RespCmd_RxConfig( m);
								OnDataChanged( m);
								break;
							case WBMsg.CMD.RX_POWER:
								if ( m.PayloadSize == 1) {
									// The power byte is stored before OnBrowseCompleted so
									// subscribers see the new value.
									_rxPower = (RxPowerMode)m.Payload[ 0];
				
									if ( _browsing)
										OnBrowseCompleted();
									else
										OnDataChanged( m);
								}
								break;
							case WBMsg.CMD.TSQUELCH:
								_rx[ rx].RespCmd_ToneSquelch( m);
								OnDataChanged( m);
								break;
							case WBMsg.CMD.RX_TUNE_CH_NUM:
								_rx[ rx].RespCmd_TuneCh( m);
								OnDataChanged( m);
								break;

							case WBMsg.CMD.READ_CH:
								// Six bytes: group, channel, flags and a 3-byte frequency in 250
								// Hz units that ChMem converts. Acknowledgements of channel writes
								// also arrive here and are counted while _chMemWriting is set.
								if ( m.PayloadSize == 6) {
									int gr = m.Payload[ 0];
									int ch = m.Payload[ 1];
									byte flags = m.Payload[ 2];
									int freq = ChMem.GetFreqFromMsgPayload( m.Payload, 3, FREQ_BASE_UNIT_HZ);

									if ( gr >= 0 && gr < WDevice._grCount && ch >= 0 && ch < CH_COUNT) {
										// Replaces the cached channel with a new object instead of
										// changing the old one.
										_chMem.Groups[ gr].Channels[ ch] = new ChMem.Channel( flags, freq);

										OnChMemRead( gr, ch);

										if ( _chMemReading) {
											string msg = string.Format( "Reading channels memory: GR[{0:D2}], CH[{1:D2}]", gr, ch);
											// Progress position is gr × CH_COUNT + ch: group 2,
											// channel 5 gives 125 of 2400.
											base.OnActivity( gr * CH_COUNT + ch, WDevice._grCount * CH_COUNT, msg);

											_nRecRespCount++;
											// When the count matches, a second pass re-requests
											// any header not read and any channel still at
											// frequency 0. Those replies are not counted because
											// _chMemReading is already false, and AllChMemRead is
											// raised without waiting for them.
											if ( _nRecRespCount == _nSentCmdCount) {
												_chMemReading = false;

												for ( gr=0; gr<WDevice._grCount; gr++) {
													if ( !_chMem.Groups[ gr].IsRead) {
														SendCmd_ReadGrHeader( gr);
													}

													for ( ch=0; ch<WDevice._chCount; ch++) {
														if ( _chMem.Groups[ gr].Channels[ ch].Freq == 0) {
															SendCmd_ReadCh( gr, ch);
														}
													}
												}

												base.OnActivity( 1, 1, "Channels memory read.");
												OnAllChMemRead();
											}

										} else if ( _chMemWriting) {
											// Each write acknowledgement advances the count, and
											// CheckForActivityCompleted finishes the write on the
											// last one.
											_nRecRespCount++;

											string msg = string.Format( "Writing channels memory: Gr[{0}], Ch[{1}]", gr, ch);
											base.OnActivity( _nRecRespCount, _nSentCmdCount, msg);

											CheckForActivityCompleted();
										}
									}
								}
								break;

							case WBMsg.CMD.GR_MEM:
								// Accepts 10 to 42 bytes: group, state byte, 8 name bytes and up
								// to 32 description bytes, the layout SendCmd_WriteGrHeader sends.
								if ( m.PayloadSize >= ( 2 + 8) && m.PayloadSize <= ( 2 + 8 + 32)) {
									int gr = m.Payload[ 0];
									if ( gr >= 0 && gr < WDevice._grCount) {
										_chMem.Groups[ gr].SetHeaderFromPayload( m.Payload);

										OnGrMemRead( gr);

										// Header replies are counted for both bulk reads and bulk
										// writes.
										if ( _chMemReading || _chMemWriting) {
											_nRecRespCount++;

											string msg;
											if ( _chMemReading)
												msg = "Reading ";
											else
												msg = "Writing ";
											msg += string.Format( "channels memory: Gr[{0}]", gr);
											base.OnActivity( _nRecRespCount, _nSentCmdCount, msg);

											CheckForActivityCompleted();
										}
									}
								}
								break;





							case WBMsg.CMD.AVAILABLE_OPT:
								switch ( m.Payload[ 0]) {
									// AVAILABLE_OPT_options_e.AOPT_NR
									case (byte)WBMsg.AvailableOption.Nr:
										// Thirty-three bytes: option byte, then a 32-byte mask of
										// 256 bits. Bit j of mask byte i stands for NR value i × 8
										// + j, and each set bit adds an Nr with the next list
										// position. Example: mask bytes 0x05 then 0x01 give NR 0,
										// 2 and 8 at positions 0, 1 and 2.
										if ( m.PayloadSize == 1+0x20) {
											int i;
											int j;
											int k;
											int nr = 0;
											int idx = 0;

											_availableNr.Clear();

											for ( i=0; i<0x20; i++) {
												for ( j=0; j<0x08; j++) {
													k = 1 << j;
													if ( ( m.Payload[ 1 + i] & k) == k) {
														Nr n = new Nr( (NR)nr, idx);
														_availableNr.Add( n);
														idx++;
													}
													nr++;
												}
											}

											// Both receiver entries are given the list, whatever
											// RxNum reports.
											for ( i=0; i<2; i++)
												_rx[ i].AvailableNr = _availableNr;
			
											OnDataChanged( m);
										}
										break;
									// AVAILABLE_OPT_options_e.AOPT_NR_SELECTED
									case (byte)WBMsg.AvailableOption.NrSelected:
										_rx[ rx].RespCmd_NrSelect( m);
										OnDataChanged( m);
										break;
								}
								break;
							case WBMsg.CMD.REMOTE_SCAN:
								// The source byte indexes _rx directly here, without
								// GetIndexFromAd.
								_rx[ m.Header.Source].RespCmd_Scan( m);
								OnDataChanged( m);
								break;
							case WBMsg.CMD.SQUELCH:
								_rx[ m.Header.Source].RespCmd_Squelch( m);
								OnDataChanged( m);
								break;
							case WBMsg.CMD.SIGNAL_INVERT:
								_rx[ m.Header.Source].RespCmd_SigInversion( m);
								OnDataChanged( m);
								break;

							case WBMsg.CMD.LINE_MODE:
								if ( m.PayloadSize == 1) {
									// Any non-zero byte means analog.
									_lineAnalog = m.Payload[ 0] == 0 ? false : true;
									OnDataChanged( m);
								}
								break;
							case WBMsg.CMD.COM_LEVEL:
								_rx[ rx].RespCmd_ComLevel( m);
				                OnDataChanged( m);
								break;
							case WBMsg.CMD.LINE_LEVEL:
								_rx[ rx].RespCmd_LineLevel( m);
			                    OnDataChanged( m);
								break;
							case WBMsg.CMD.DAT_LEVEL:
								_rx[ rx].RespCmd_Aes3Level( m);
				                OnDataChanged( m);
								break;

							case WBMsg.CMD.RSSI_DETECT:
								_rx[ rx].RespCmd_RssiDetector( m);
								OnDataChanged( m);
								break;
							case WBMsg.CMD.DISP:
								// During a browse the values are stored without raising
								// DataChanged, as for HP_CONF.
								if ( m.PayloadSize == 2) {
									_lcdContrast = m.Payload[ 0];
									_lcdTimeout = m.Payload[ 1];

									if ( !_browsing)
										OnDataChanged( m);
								}
								break;
							case WBMsg.CMD.HP_CONF:
								if ( m.PayloadSize == 3) {
									_hpVol     = (sbyte)m.Payload[ 0];
									_hpRxSel   = (HpRxSel)  m.Payload[ 1];
									_hpSigSel  = (HpSigSel) m.Payload[ 2];

									if ( !_browsing)
										OnDataChanged( m);
								}
								break;
							case WBMsg.CMD.READ_FREQ:
								_rx[ rx].RespCmd_TuneFreq( m);
			                    OnDataChanged( m);
								break;
							case WBMsg.CMD.CAL_TONE:
								_rx[ rx].RespCmd_CalTone( m);
			                    OnDataChanged( m);
								break;
							case WBMsg.CMD.PRESET:
								// An empty payload throws IndexOutOfRangeException here, which the
								// SystemException catch absorbs.
								switch ( m.Payload[ 0]) {
									// Store
									case (byte)WBMsg.OpCode.Store:
										break;
									// Load
									case (byte)WBMsg.OpCode.Load:
										/* Reload settings */
										SendCmd_ReadDisplay();
										// A loaded preset can change every setting, so device and
										// receiver settings are read again; RX2 only when the
										// config reports two receivers.
										SendCmd_ReadHpConfig();
										SendCmd_ReadNrEnum();
										SendCmd_ReadLineMode();
										SendCmd_ReadRxPower();

										BrowseReceiver( RxAd.Rx1);
										if ( _config.RxNum == 2)
											BrowseReceiver( RxAd.Rx2);
										break;
								}
								break;
							case WBMsg.CMD.DEBUG:
								if ( m.PayloadSize > 0) {
									switch ( m.Payload[ 0]) {
										/** Receiver Debug Data */

                                        // READ_DEVICE_ID
										case (byte)WBMsg.DebugSubCommand.ModelId:
											// Model at bytes 1 to 7, option at 8, revision and
											// class at 9 and 10, matching SendCmd_WriteDebugID.
											// There is no length check; a short payload throws and
											// is caught below.
											if ( _id != null)
												_id = null;
											char[] ca = new char[ 7];
											for ( int i=0; i<7; i++)
												ca[ i] = (char)m.Payload[ 1+i];
											_id = new WDevice.ID( new string(ca), (char)m.Payload[ 8], m.Payload[ 9], m.Payload[ 10]);
											OnDataChanged( m);
											break;
										// READ_DEVICE_SERIAL
										case (byte)WBMsg.DebugSubCommand.Serial:
											// The 16 serial characters that SendCmd_WriteDebugSerial sends.
											char[] sa = new char[ 16];
											for ( int i=0; i<16; i++)
												sa[ i] = (char)m.Payload[ 1+i];
											_serial = new string( sa);
											OnDataChanged( m);
											break;

										// READ_PLL
										case (byte)RfMem.MemType.PLL:
											// No size check: fields are read with BitConverter
											// from bytes 1 to 10 and stored for the source
											// receiver.
											Int16 minFreq    = BitConverter.ToInt16 ( m.Payload, 1);
											Int16 maxFreq    = BitConverter.ToInt16 ( m.Payload, 3);
											Int32 xTalFreq   = BitConverter.ToInt32 ( m.Payload, 5);
											Int16 divider    = BitConverter.ToInt16 ( m.Payload, 9);

											_rx[ m.Header.Source].RfMem.PllSetup = new PllSetup( minFreq, maxFreq, xTalFreq, divider);

											// Send message of new memory
											OnRfMemRead( m.Header.Source, RfMem.MemType.PLL);
											break;

										// READ_GAIN
										case (byte)RfMem.MemType.GAIN:
											if ( m.PayloadSize == 3) {
												_rx[ m.Header.Source].RfMem.Gain = new Gain( m.Payload[ 1], m.Payload[ 2]);

												// Send message of new memory
												OnRfMemRead( m.Header.Source, RfMem.MemType.GAIN);
											}
											break;

										// WRITE_GAIN_CONTROL
										case (byte)WBMsg.DebugSubCommand.CodecGainCtrl:
											break;

										// READ_RF_RSSI_DBUV
										case (byte)RfMem.MemType.RSSI_DBUV:
											if ( m.PayloadSize == 3) {
												// The index from the reply addresses the receiver's
												// table directly; an index past the table throws and
												// is caught below.
												int index = m.Payload[ 1];
												sbyte dbUv = (sbyte)m.Payload[ 2];
												_rx[ m.Header.Source].RfMem.Rssi.DbuV[ index] = dbUv;

												// Send message of new memory
												OnRfMemRead( m.Header.Source, RfMem.MemType.RSSI_DBUV, index);
											}
											break;
											
										// READ_RF_RSSI_ADC
										case (byte)RfMem.MemType.RSSI_ADC:
											if ( m.PayloadSize == 4) {
												int index = m.Payload[ 1];
												byte rxaAdc = m.Payload[ 2];
												byte rxbAdc = m.Payload[ 3];
												_rx[ m.Header.Source].RfMem.Rssi.Adc[ index, 0] = rxaAdc;
												_rx[ m.Header.Source].RfMem.Rssi.Adc[ index, 1] = rxbAdc;

												// Send message of new memory
												OnRfMemRead( m.Header.Source, RfMem.MemType.RSSI_ADC, index);
											}
											break;

										// READ_RF_FILTER_FREQ
										case (byte)RfMem.MemType.RF_FILTER_FREQ:
											if ( m.PayloadSize == 4) {
												int index = m.Payload[ 1];
												Int16 freq = BitConverter.ToInt16( m.Payload, 2);
												_rx[ m.Header.Source].RfMem.Filter.Freq[ index] = freq;

												// Send message of new memory
												OnRfMemRead( m.Header.Source, RfMem.MemType.RF_FILTER_FREQ, index);
											}
											break;

										// READ_RF_FILTER_DAC
										case (byte)RfMem.MemType.RF_FLTER_DAC:
											if ( m.PayloadSize == 6) {
												int index = m.Payload[ 1];
												_rx[ m.Header.Source].RfMem.Filter.RfDac[ index].DacRxA[ 0] = m.Payload[ 2];
												_rx[ m.Header.Source].RfMem.Filter.RfDac[ index].DacRxA[ 1] = m.Payload[ 3];
												_rx[ m.Header.Source].RfMem.Filter.RfDac[ index].DacRxB[ 0] = m.Payload[ 4];
												_rx[ m.Header.Source].RfMem.Filter.RfDac[ index].DacRxB[ 1] = m.Payload[ 5];

												// Send message of new memory
												OnRfMemRead( m.Header.Source, RfMem.MemType.RF_FLTER_DAC, index);
											}
											break;

										// WRITE_RF_FILTER_DAC_CTRL
										case (byte)WBMsg.DebugSubCommand.RfMemFilterDacCtrl:
											break;

										// READ_RSSI_ADC
										case (byte)WBMsg.DebugSubCommand.RssiAdc:
											if ( m.PayloadSize == 3) {
												byte rssiA = m.Payload[ 1];
												byte rssiB = m.Payload[ 2];
												// Stored and reported only when either value
												// changed, so repeated polls with the same reading
												// raise nothing.
												if ( rssiA != _rx[ m.Header.Source].AdcRssiA || rssiB != _rx[ m.Header.Source].AdcRssiB) {
													_rx[ m.Header.Source].AdcRssiA = rssiA;
													_rx[ m.Header.Source].AdcRssiB = rssiB;
													OnRssiAdcChanged( (RxAd)m.Header.Source);
												}
											}
											break;

										// SWITCH_PROTOCOL
										case (byte)WBMsg.DebugSubCommand.SwitchToDspDebugProtocol:
											OnProtocolChanged();
											break;

										// CALIBRATE_RECEIVER_RSSI
										case (byte)WBMsg.DebugSubCommand.RssiRxCalibration:
											OnRssiCalibrationCompleted();
											break;

										// READ_TIMER_TICK
										case (byte)WBMsg.DebugSubCommand.ReadTimer:
											// Read from bytes 1 to 4; the event is raised directly
											// here instead of through a helper.
											UInt32 mSec = BitConverter.ToUInt32( m.Payload, 1);
											if ( TimerTick != null)
												TimerTick( this, new TimerTickEventArgs( mSec));
											break;

                                        // NrEnable
										case (byte)WBMsg.DebugSubCommand.NrEnable:
											if ( m.PayloadSize == 1+NR_EN_BIT_MASK_BYTE_SIZE) {
												for ( int i=0; i<NR_EN_BIT_MASK_BYTE_SIZE; i++) {
													_nrEnableBitMask[ i] = m.Payload[ 1+i];
												}

												OnDataChanged( m);
											}
											break;
										
										// MEM_HEADER_MSG
										case (byte)WBMsg.DebugSubCommand.MemHeaderMsg:
											// Ten bytes: sub-command, memory index, then two
											// 4-byte headers, each CRC then version, at offsets 2
											// and 6. Only the three external areas are stored; any
											// other index raises nothing.
											if ( m.PayloadSize == 10) {
												bool fImplemented = false;
												switch ( m.Payload[ 1]) {
													case (byte)MemIdx.ExtMb:		// External Microboards memory
														_ExtMemCopyArea1.SetFromPayload( m.Payload, 2);
														_ExtMemCopyArea2.SetFromPayload( m.Payload, 6);
														fImplemented = true;
														break;
													case (byte)MemIdx.ExtRx1:		// External RX1 memory
														_rx[ 0].ExtMemCopy1Header.SetFromPayload( m.Payload, 2);
														_rx[ 0].ExtMemCopy2Header.SetFromPayload( m.Payload, 6);
														fImplemented = true;
														break;
													case (byte)MemIdx.ExtRx2:		// External RX2 memory
														_rx[ 1].ExtMemCopy1Header.SetFromPayload( m.Payload, 2);
														_rx[ 1].ExtMemCopy2Header.SetFromPayload( m.Payload, 6);
														fImplemented = true;
														break;
												}
												if ( fImplemented) {
													OnDataChanged( m);
												}
											}
											break;

										// DIVERSITY
										case (byte)WBMsg.DebugSubCommand.Diversity:
											if ( m.PayloadSize == 3) {
												// Any non-zero byte means auto; the selection byte
												// goes to the receiver that sent the reply.
												_autoDiversity = Convert.ToBoolean( m.Payload[ 1]);
												_rx[ m.Header.Source].SetDiversityFromPayload( m.Payload, 2);

												OnDataChanged( m);
											}
											break;
									}
								}
								break;

							// Others
							case WBMsg.CMD.RF_TUNE:
								break;
							case WBMsg.CMD.TEST:
								break;
							case WBMsg.CMD.HP_VOL:
								break;
							case WBMsg.CMD.BOOTLOADER:
								break;
							case WBMsg.CMD.CRESTRON:
								break;
							case WBMsg.CMD.FACTORY_IMAGE:
								break;
							case WBMsg.CMD.LNB_SUPPLY:
								break;
							case WBMsg.CMD.ALERT:
								break;
							case WBMsg.CMD.STATUS:
								break;
							case WBMsg.CMD.WUC:
								break;
							case WBMsg.CMD.MIC_INPUT_GAIN:
								break;
							case WBMsg.CMD.MIC_INPUT_DATA:
								break;
							case WBMsg.CMD.SPEC_SCAN:
								break;
							case WBMsg.CMD.SPECTRUM_THRESH:
								break;
							case WBMsg.CMD.AUTO_GAIN:
								break;
							case WBMsg.CMD.CODE:
								break;
							case WBMsg.CMD.DATE:
								break;
							case WBMsg.CMD.MANUFACTURING_DATA:
								break;
							case WBMsg.CMD.SETUP_OPTS:
								break;
							case WBMsg.CMD.NET_SETTINGS:
								break;
							case WBMsg.CMD.NET_ADDRESS:
								break;
							case WBMsg.CMD.NET_STAT:
								break;
					}
				}
				#endregion	// end of NO command responses

				#region ERROR responses

				else {
					// Commands with a sub-command report their first payload byte with the error.
					// A READ_CH error during a write still counts as a reply, so one rejected
					// channel does not hold back completion; READ_CH errors outside a write are
					// dropped.
					switch ( m.Command) {
						case WBMsg.CMD.AVAILABLE_OPT:
						case WBMsg.CMD.PRESET:
						case WBMsg.CMD.DEBUG:
							base.OnError( m.Command, m.Payload[ 0], m.ResponseCode);
							break;
						case WBMsg.CMD.READ_CH:
							if ( _chMemWriting) {
								_nRecRespCount++;
								base.OnActivity( _nRecRespCount, _nSentCmdCount, "Writing channels memory: received error response");
								CheckForActivityCompleted();
							}
							break;
						default:
							base.OnError( m.Command, m.ResponseCode);
							break;
					}

				}
				#endregion	// end of ERROR command responses
			} catch ( SystemException se) {
				// Only the message text is kept; the reply that caused it is discarded.
				System.Diagnostics.Trace.WriteLine( "Exception on MCR43Device.RxMsg: " + se.Message);
			};
		}


		private void CheckForActivityCompleted() {
			// Completion relies on exact equality between sent and received counts, once every
			// command is sent. A missing reply leaves _chMemWriting set.
			if ( !_chMemSending && _nRecRespCount == _nSentCmdCount) {
				// Clearing the flag first keeps later READ_CH replies out of the finished write's
				// count.
				_chMemWriting = false;
				base.OnActivity( 1, 1, "Channels memory written.");
				OnAllChMemWritten();
			}
		}




		/// <summary>
		/// Ends every browse path: the RX_POWER reply during a browse, or at once when the
		/// bootloader runs. Raises this class's BrowseCompleted, which hides the base event that
		/// started the second step.
		/// </summary>
		private void OnBrowseCompleted() {
			_browsing = false;
			_browsed = true;
			if ( BrowseCompleted != null)
				BrowseCompleted( this, EventArgs.Empty);
		}

		/// <summary>
		/// Each On helper checks for subscribers before raising, and handlers run on the thread
		/// that called RxMsg.
		/// </summary>
		private void OnGrMemRead( int gr) {
			if ( GrMemRead != null)
				GrMemRead( this, new GrMemReadEventArgs( gr));
		}

		private void OnChMemRead( int gr, int ch) {
			if ( ChMemRead != null)
				ChMemRead( this, new ChMemReadEventArgs( gr, ch));
		}

		private void OnRfMemRead( int rx, RfMem.MemType type) {
			if ( RfMemRead != null)
				RfMemRead( this, new RfMemEventArgs( rx, type));
		}

		private void OnRfMemRead( int rx, RfMem.MemType type, int index) {
			if ( RfMemRead != null)
				RfMemRead( this, new RfMemEventArgs( rx, type, index));
		}

		private void OnRssiAdcChanged( RxAd ad) {
			if ( RssiAdcChanged != null)
				RssiAdcChanged( this, new MCR42RxEventArgs( ad));
		}

		private void OnProtocolChanged() {
			if ( ProtocolChanged != null)
				ProtocolChanged( this, EventArgs.Empty);
		}

		private void OnRssiCalibrationCompleted() {
			if ( RssiCalibrationCompleted != null)
				RssiCalibrationCompleted( this, EventArgs.Empty);
		}

		private void OnAllChMemRead() {
			if ( AllChMemRead != null)
				AllChMemRead( this, EventArgs.Empty);
		}

		private void OnAllChMemWritten() {
			if ( AllChMemWritten != null)
				AllChMemWritten( this, EventArgs.Empty);
		}

		#region Public Properties
		/// <summary>
		/// Returns the live cache; ReadChMem replaces the object, so a reference held by a caller
		/// goes stale after a new read.
		/// </summary>
		public ChMem ChMem {
			get {
				return _chMem;
			}
		}

		/// <summary>
		/// The live receiver array; RxMsg updates these objects in place as replies arrive.
		/// </summary>
		public MCR42Rx[] RX {
			get {
				return _rx;
			}
		}

		public Config DeviceConfig {
			get {
				return _config;
			}
		}

		public RxPowerMode RxPower {
			get {
				return _rxPower;
			}
		}

		public byte LcdContrast {
			get {
				return _lcdContrast;
			}
		}

		public byte LcdTimeout {
			get {
				return _lcdTimeout;
			}
		}

		public bool LineAnalog {
			get {
				return _lineAnalog;
			}
		}

		public sbyte HpVolume {
			get {
				return _hpVol;
			}
		}

		public HpRxSel HpRxSelection {
			get {
				return _hpRxSel;
			}
		}

		public HpSigSel HpSigSelection {
			get {
				return _hpSigSel;
			}
		}

		/// <summary>
		/// The same array RxMsg fills, so changes made by a caller are seen here too.
		/// </summary>
		public byte[] NrEnableBitMask {
			get {
				return _nrEnableBitMask;
			}
		}

		/// <summary>
		/// False until a GET_CONFIG reply arrives, because the base type starts as Error.
		/// </summary>
		public bool ComPresent { 
			get {
				return _config.Base == Base.ComBattery || _config.Base == Base.ComSupply;
			}
		}

		/// <summary>
		/// Filled by the ExtMb MemHeaderMsg reply from offset 2; copy 2 comes from offset 6.
		/// </summary>
		public CopyAreaHeader MbMemCopy1Header {
			get { return _ExtMemCopyArea1; }
		}

		public CopyAreaHeader MbMemCopy2Header {
			get { return _ExtMemCopyArea2; }
		}

        /// <summary>
        /// Last auto flag reported by either receiver's Diversity reply.
        /// </summary>
        public bool AutoDiversity {
            get { return _autoDiversity; }
        }
		#endregion Public Properties
	}
}
