using System;

namespace Norberio.Devices.MCR42 {

	/** RF memory read event */
	public delegate void RfMemReadEventHandler( object sender, RfMemEventArgs e);

	public class RfMemEventArgs : EventArgs {
		private int _rx;
		private RfMem.MemType _type;
		private int _index;

		public RfMemEventArgs( int rx, RfMem.MemType type) : this( rx, type, -1) {
		}

		public RfMemEventArgs( int rx, RfMem.MemType type, int index) {
			_rx = rx;
			_type = type;
			_index = index;
		}

		public int Rx {
			get { return _rx; }
		}
		public RfMem.MemType Type {
			get { return _type; }
		}
		/** Calibration point index, -1 for an area without index */
		public int Index {
			get { return _index; }
		}
	}

	/** MCR timer event */
	public delegate void TimerTickEventHandler( object sender, TimerTickEventArgs e);

	public class TimerTickEventArgs : EventArgs {
		private uint _mSec;

		public TimerTickEventArgs( uint mSec) {
			_mSec = mSec;
		}

		/** Milliseconds counted by the unit */
		public uint MSec {
			get { return _mSec; }
		}
	}

	/** PLL setup: frequency limits (MHz), crystal frequency (Hz) and reference divider */
	public class PllSetup {
		private short _minFreq;
		private short _maxFreq;
		private int _xTal;
		private short _rDiv;

		public PllSetup( short minFreq, short maxFreq, int xTal, short rDiv) {
			_minFreq = minFreq;
			_maxFreq = maxFreq;
			_xTal = xTal;
			_rDiv = rDiv;
		}

		public short MinFreq {
			get { return _minFreq; }
		}
		public short MaxFreq {
			get { return _maxFreq; }
		}
		public int xTal {
			get { return _xTal; }
		}
		public short RDiv {
			get { return _rDiv; }
		}
	}

	/** Codec gain of antenna A and B */
	public class Gain {
		private byte _gainA;
		private byte _gainB;

		public Gain( byte gainA, byte gainB) {
			_gainA = gainA;
			_gainB = gainB;
		}

		public byte GainA {
			get { return _gainA; }
		}
		public byte GainB {
			get { return _gainB; }
		}
	}

	/** RSSI calibration: level in dBuV and ADC value of antenna A and B at each point */
	public class Rssi {
		public const int RSSI_CAL_NUM = 8;

		private sbyte[] _dbuV = new sbyte[ RSSI_CAL_NUM];
		private byte[,] _adc = new byte[ RSSI_CAL_NUM, 2];

		public sbyte[] DbuV {
			get { return _dbuV; }
		}
		public byte[,] Adc {
			get { return _adc; }
		}
	}

	/** RF filter calibration: frequency (MHz) and DAC values at each point */
	public class RfFilter {
		public const int RF_FILTER_CAL_NUM = 8;

		/** DAC values of antenna A and B */
		public class RfFilterDac {
			private byte[] _dacRxA = new byte[ 2];
			private byte[] _dacRxB = new byte[ 2];

			public byte[] DacRxA {
				get { return _dacRxA; }
			}
			public byte[] DacRxB {
				get { return _dacRxB; }
			}
		}

		private short[] _freq = new short[ RF_FILTER_CAL_NUM];
		private RfFilterDac[] _rfDac = new RfFilterDac[ RF_FILTER_CAL_NUM];

		public RfFilter() {
			for ( int i=0; i<RF_FILTER_CAL_NUM; i++)
				_rfDac[ i] = new RfFilterDac();
		}

		public short[] Freq {
			get { return _freq; }
		}
		public RfFilterDac[] RfDac {
			get { return _rfDac; }
		}
	}

	/**
	  * Receiver factory RF memory
	  */
	public class RfMem {

		/** Memory areas: the DEBUG sub-command that reads and writes each */
		public enum MemType {
			PLL				= 3,
			RF_FILTER_FREQ	= 4,
			RF_FLTER_DAC	= 5,
			RSSI_ADC		= 7,
			RSSI_DBUV		= 12,
			GAIN			= 13,
		}

		private PllSetup _pllSetup;
		private Gain _gain;
		private Rssi _rssi = new Rssi();
		private RfFilter _filter = new RfFilter();

		/** Null until read */
		public PllSetup PllSetup {
			get { return _pllSetup; }
			set { _pllSetup = value; }
		}
		/** Null until read */
		public Gain Gain {
			get { return _gain; }
			set { _gain = value; }
		}
		public Rssi Rssi {
			get { return _rssi; }
		}
		public RfFilter Filter {
			get { return _filter; }
		}
	}
}
