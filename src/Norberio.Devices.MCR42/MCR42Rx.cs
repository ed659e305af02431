using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

using Norberio.DevComm;

namespace Norberio.Devices.MCR42 {

	/** RSSI ADC changed event */
	public delegate void RssiAdcChangedEventHandler( object sender, MCR42RxEventArgs e);

	public class MCR42RxEventArgs : EventArgs {
		private MCR42Device.RxAd _ad;

		public MCR42RxEventArgs( MCR42Device.RxAd ad) {
			_ad = ad;
		}

		public MCR42Device.RxAd Ad {
			get { return _ad; }
		}
	}

	/** NR number: bit n of the NR mask stands for NR n */
	public enum NR : byte {
	}

	/** An available NR and its position in the available-NR list */
	public class Nr {
		private NR _nr;
		private int _nrIndex;

		public Nr( NR nr, int index) {
			_nr = nr;
			_nrIndex = index;
		}

		public NR Number {
			get { return _nr; }
		}
		public int NrIndex {
			get { return _nrIndex; }
		}
	}

	/** Receiver frequency range and PLL step */
	public class RxConfig {
		private double _minFreqMHz;
		private double _maxFreqMHz;
		private int _pllStepHz;

		public RxConfig( double minFreqMHz, double maxFreqMHz, int pllStepHz) {
			_minFreqMHz = minFreqMHz;
			_maxFreqMHz = maxFreqMHz;
			_pllStepHz = pllStepHz;
		}

		public double MinFreqMHz {
			get { return _minFreqMHz; }
		}
		public double MaxFreqMHz {
			get { return _maxFreqMHz; }
		}
		public int PllStepHz {
			get { return _pllStepHz; }
		}
	}

	/**
	  * One receiver of the unit: the values its replies carry. Frequencies in the payloads are
	  * 24-bit little-endian counts of 250 Hz; levels are signed bytes.
	  */
	public class MCR42Rx {

		/** Tone squelch selector */
		public enum TSQ {
			Off	= 0,
			On	= 1,
		}

		/** Tone squelch configuration */
		public class TsqConfig {
			private byte _byte0;
			private byte _byte1;

			public TsqConfig( byte byte0, byte byte1) {
				_byte0 = byte0;
				_byte1 = byte1;
			}

			public byte Byte0 {
				get { return _byte0; }
			}
			public byte Byte1 {
				get { return _byte1; }
			}
		}

		/** One point of a remote scan */
		public class ScanPoint {
			private int _freq;
			private sbyte _level;

			public ScanPoint( int freqHz, sbyte levelDbuV) {
				_freq = freqHz;
				_level = levelDbuV;
			}

			/** Hz */
			public int Freq {
				get { return _freq; }
			}
			/** dBuV */
			public sbyte Level {
				get { return _level; }
			}
		}

		private const int FREQ_UNIT_HZ = MCR42Device.FREQ_BASE_UNIT_HZ;

		private MCR42Device.RxAd _ad;
		private RxConfig _rxConfig;
		private string _name = "";
		private sbyte _rfLevelA;
		private sbyte _rfLevelB;
		private sbyte _audioLevel;
		private int _tuneGroup;
		private int _tuneChannel;
		private int _tuneFreq;
		private byte _squelch;
		private TSQ _tsq;
		private TsqConfig _tsqConfig;
		private int _selectedNr;
		private bool _sigInversion;
		private sbyte _comLevel;
		private sbyte _lineLevel;
		private sbyte _aes3Level;
		private bool _calTone;
		private MCR42Device.RssiDetector _rssiDetector;
		private MCR42Device.DiversitySel _diversity;
		private List<ScanPoint> _scan = new List<ScanPoint>();
		private ArrayList _availableNr = new ArrayList();
		private byte _adcRssiA;
		private byte _adcRssiB;
		private MCR42Device.CopyAreaHeader _extMemCopy1Header = new MCR42Device.CopyAreaHeader();
		private MCR42Device.CopyAreaHeader _extMemCopy2Header = new MCR42Device.CopyAreaHeader();
		private RfMem _rfMem = new RfMem();

		public MCR42Rx( MCR42Device.RxAd ad) {
			_ad = ad;
			_rxConfig = new RxConfig( 0, 0, 0);
		}

		/** GET_STATUS: RF level of antenna A and B (dBuV), audio level (dBFS) */
		public void RespCmd_Status( WBMsg m) {
			if ( m.PayloadSize == 3) {
				_rfLevelA = (sbyte)m.Payload[ 0];
				_rfLevelB = (sbyte)m.Payload[ 1];
				_audioLevel = (sbyte)m.Payload[ 2];
			}
		}

		public void RespCmd_Name( WBMsg m) {
			_name = Encoding.Latin1.GetString( m.Payload);
		}

		/** RX_CONFIG: minimum, maximum and PLL step, three 24-bit counts */
		public void RespCmd_RxConfig( WBMsg m) {
			if ( m.PayloadSize == 9) {
				_rxConfig = new RxConfig( ChMem.GetFreqFromMsgPayload( m.Payload, 0, FREQ_UNIT_HZ) / 1e6,
										  ChMem.GetFreqFromMsgPayload( m.Payload, 3, FREQ_UNIT_HZ) / 1e6,
										  ChMem.GetFreqFromMsgPayload( m.Payload, 6, FREQ_UNIT_HZ));
			}
		}

		/** TSQUELCH: selector, then the two config bytes if present */
		public void RespCmd_ToneSquelch( WBMsg m) {
			if ( m.PayloadSize >= 1)
				_tsq = (TSQ)m.Payload[ 0];
			if ( m.PayloadSize == 3)
				_tsqConfig = new TsqConfig( m.Payload[ 1], m.Payload[ 2]);
		}

		public void RespCmd_TuneCh( WBMsg m) {
			if ( m.PayloadSize == 2) {
				_tuneGroup = m.Payload[ 0];
				_tuneChannel = m.Payload[ 1];
			}
		}

		/** AVAILABLE_OPT NrSelected: option, position in the NR list */
		public void RespCmd_NrSelect( WBMsg m) {
			if ( m.PayloadSize == 2)
				_selectedNr = m.Payload[ 1];
		}

		/**
		  * REMOTE_SCAN: the unit acknowledges a start or stop with the 11-byte command payload
		  * (a start, not all zero, clears the points), then sends one reply a step: 24-bit
		  * frequency and a signed dBuV level.
		  */
		public void RespCmd_Scan( WBMsg m) {
			if ( m.PayloadSize == 11) {
				if ( Array.Exists( m.Payload, b => b != 0))
					_scan.Clear();
			} else if ( m.PayloadSize == 4) {
				_scan.Add( new ScanPoint( ChMem.GetFreqFromMsgPayload( m.Payload, 0, FREQ_UNIT_HZ), (sbyte)m.Payload[ 3]));
			}
		}

		public void RespCmd_Squelch( WBMsg m) {
			if ( m.PayloadSize == 1)
				_squelch = m.Payload[ 0];
		}

		public void RespCmd_SigInversion( WBMsg m) {
			if ( m.PayloadSize == 1)
				_sigInversion = m.Payload[ 0] != 0;
		}

		public void RespCmd_ComLevel( WBMsg m) {
			if ( m.PayloadSize == 1)
				_comLevel = (sbyte)m.Payload[ 0];
		}

		public void RespCmd_LineLevel( WBMsg m) {
			if ( m.PayloadSize == 1)
				_lineLevel = (sbyte)m.Payload[ 0];
		}

		public void RespCmd_Aes3Level( WBMsg m) {
			if ( m.PayloadSize == 1)
				_aes3Level = (sbyte)m.Payload[ 0];
		}

		public void RespCmd_RssiDetector( WBMsg m) {
			if ( m.PayloadSize == 1)
				_rssiDetector = (MCR42Device.RssiDetector)m.Payload[ 0];
		}

		public void RespCmd_TuneFreq( WBMsg m) {
			if ( m.PayloadSize == 3)
				_tuneFreq = ChMem.GetFreqFromMsgPayload( m.Payload, 0, FREQ_UNIT_HZ);
		}

		public void RespCmd_CalTone( WBMsg m) {
			if ( m.PayloadSize == 1)
				_calTone = m.Payload[ 0] == (byte)WBMsg.Flags.RxTone;
		}

		/** One DiversitySel byte at start */
		public void SetDiversityFromPayload( byte[] payload, int start) {
			_diversity = (MCR42Device.DiversitySel)payload[ start];
		}

	/** Public Properties **********************************************************************************************/

		public MCR42Device.RxAd Ad {
			get { return _ad; }
		}
		public RxConfig RxConfig {
			get { return _rxConfig; }
		}
		public string Name {
			get { return _name; }
		}
		public sbyte RfLevelA {
			get { return _rfLevelA; }
		}
		public sbyte RfLevelB {
			get { return _rfLevelB; }
		}
		public sbyte AudioLevel {
			get { return _audioLevel; }
		}
		public int TuneGroup {
			get { return _tuneGroup; }
		}
		public int TuneChannel {
			get { return _tuneChannel; }
		}
		/** Hz */
		public int TuneFreq {
			get { return _tuneFreq; }
		}
		public byte Squelch {
			get { return _squelch; }
		}
		public TSQ ToneSquelch {
			get { return _tsq; }
		}
		public TsqConfig ToneSquelchConfig {
			get { return _tsqConfig; }
		}
		/** Position in the NR list */
		public int SelectedNr {
			get { return _selectedNr; }
		}
		public bool SigInversion {
			get { return _sigInversion; }
		}
		public sbyte ComLevel {
			get { return _comLevel; }
		}
		public sbyte LineLevel {
			get { return _lineLevel; }
		}
		public sbyte Aes3Level {
			get { return _aes3Level; }
		}
		public bool CalTone {
			get { return _calTone; }
		}
		public MCR42Device.RssiDetector RssiDetector {
			get { return _rssiDetector; }
		}
		public MCR42Device.DiversitySel Diversity {
			get { return _diversity; }
		}
		public List<ScanPoint> ScanPoints {
			get { return _scan; }
		}
		public ArrayList AvailableNr {
			get { return _availableNr; }
			set { _availableNr = value; }
		}
		public byte AdcRssiA {
			get { return _adcRssiA; }
			set { _adcRssiA = value; }
		}
		public byte AdcRssiB {
			get { return _adcRssiB; }
			set { _adcRssiB = value; }
		}
		public MCR42Device.CopyAreaHeader ExtMemCopy1Header {
			get { return _extMemCopy1Header; }
		}
		public MCR42Device.CopyAreaHeader ExtMemCopy2Header {
			get { return _extMemCopy2Header; }
		}
		public RfMem RfMem {
			get { return _rfMem; }
		}
	}
}
