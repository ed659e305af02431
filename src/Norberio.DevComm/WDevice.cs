using System;
using System.Collections;
using System.Text;

namespace Norberio.DevComm {

	/** Log message level */
	public enum LogLevel {
		WARNING,
	}

	/** Activity progress event */
	public delegate void ActivityEventHandler( object sender, ActivityEventArgs e);

	public class ActivityEventArgs : EventArgs {
		private int _done;
		private int _total;
		private string _text;

		public ActivityEventArgs( int done, int total, string text) {
			_done = done;
			_total = total;
			_text = text;
		}

		public int Done {
			get { return _done; }
		}
		public int Total {
			get { return _total; }
		}
		public string Text {
			get { return _text; }
		}
	}

	/** Log message event */
	public delegate void LogMessageEventHandler( object sender, LogMessageEventArgs e);

	public class LogMessageEventArgs : EventArgs {
		private string _message;
		private LogLevel _level;

		public LogMessageEventArgs( string message, LogLevel level) {
			_message = message;
			_level = level;
		}

		public string Message {
			get { return _message; }
		}
		public LogLevel Level {
			get { return _level; }
		}
	}

	/** Error response event */
	public delegate void DeviceErrorEventHandler( object sender, DeviceErrorEventArgs e);

	public class DeviceErrorEventArgs : EventArgs {
		private WBMsg.CMD _command;
		private byte? _subCommand;
		private WBMsg.RespCode _respCode;

		public DeviceErrorEventArgs( WBMsg.CMD command, byte? subCommand, WBMsg.RespCode respCode) {
			_command = command;
			_subCommand = subCommand;
			_respCode = respCode;
		}

		public WBMsg.CMD Command {
			get { return _command; }
		}
		/** First payload byte of the failed command, null where the command has none */
		public byte? SubCommand {
			get { return _subCommand; }
		}
		public WBMsg.RespCode ResponseCode {
			get { return _respCode; }
		}
	}

	/**
	  * Base of the device drivers: sends commands through the transmitter, browses the unit's
	  * base data and raises the progress, log, error and data events.
	  */
	public class WDevice {

		/**
		  * Device identification: 7 model characters, option, hardware revision and class
		  */
		public class ID {
			public const int ID_MSG_SIZE = 10;

			private string _model;
			private char _option;
			private byte _hwRev;
			private byte _hwClass;

			public ID( string model, char option, byte hwRev, byte hwClass) {
				_model = model;
				_option = option;
				_hwRev = hwRev;
				_hwClass = hwClass;
			}

			public string Model {
				get { return _model; }
			}
			public char Option {
				get { return _option; }
			}
			public byte HWRev {
				get { return _hwRev; }
			}
			public byte HWClass {
				get { return _hwClass; }
			}
		}

	/** Events *********************************************************************************************************/

		/** Base browse completed: the last base read is answered */
		public event EventHandler BrowseCompleted = null;

		public event ActivityEventHandler Activity = null;

		public event LogMessageEventHandler LogMessage = null;

		public event DeviceErrorEventHandler Error = null;

		public event WBMsgEventHandler DataChanged = null;

	/** Members ********************************************************************************************************/

		protected static int _grCount;
		protected static int _chCount;

		protected ITransmitterDevice _transmitter;

		protected bool _browsed;
		protected bool _browsing;

		/** NR list filled by the NR option reply, shared by the receivers */
		protected ArrayList _availableNr;

		protected ID _id;
		protected string _serial;

		private Version _fwRevision;
		private bool _bootloaderRunning;

		/**
		  * Construction. The memory map and the programming block size describe the unit for
		  * firmware programming, which this layer does not do. RxByMe is hooked by the driver,
		  * which forwards the base replies to RxMsg.
		  */
		public WDevice( ITransmitterDevice transmitter, int firstAddress, DeviceMemory[] memories, int progBlockSize) {
			_transmitter = transmitter;
			_availableNr = new ArrayList();
		}

		protected void Send( WBMsg msg) {
			_transmitter.Send( msg);
		}

		/**
		  * Reads the unit's ID, firmware revision and system state; the SYSTEM reply, sent last,
		  * raises BrowseCompleted.
		  */
		public void BrowseDevice() {
			Send( WBMsg.Create( WBMsg.CMD.DEVICE_ID, 0, null));
			Send( WBMsg.Create( WBMsg.CMD.FIRMWARE_REVISION, 0, null));
			Send( WBMsg.Create( WBMsg.CMD.SYSTEM, 0, null));
		}

		public void ResetData() {
			_id = null;
			_serial = null;
			_fwRevision = null;
			_bootloaderRunning = false;
		}

		public void SendCmd_Open( string psw) {
			Send( WBMsg.Create( WBMsg.CMD.OPEN, 0, Encoding.ASCII.GetBytes( psw)));
		}

		public void RxMsg( object sender, MsgEventArgs e) {
			WBMsg m = e.Message;

			switch ( m.Command) {
				case WBMsg.CMD.DEVICE_ID:
					// Same layout as the DEBUG model ID reply, without the sub-command byte.
					if ( m.PayloadSize == ID.ID_MSG_SIZE)
						_id = new ID( Encoding.Latin1.GetString( m.Payload, 0, 7), (char)m.Payload[ 7], m.Payload[ 8], m.Payload[ 9]);
					break;
				case WBMsg.CMD.FIRMWARE_REVISION:
					// Major and minor revision
					if ( m.PayloadSize == 2)
						_fwRevision = new Version( m.Payload[ 0], m.Payload[ 1]);
					break;
				case WBMsg.CMD.SYSTEM:
					// One byte: not 0 while the bootloader runs
					if ( m.PayloadSize == 1) {
						_bootloaderRunning = m.Payload[ 0] != 0;
						if ( BrowseCompleted != null)
							BrowseCompleted( this, EventArgs.Empty);
					}
					break;
			}
		}

		protected void OnActivity( int done, int total, string text) {
			if ( Activity != null)
				Activity( this, new ActivityEventArgs( done, total, text));
		}

		protected void OnLogMessage( string message, LogLevel level) {
			if ( LogMessage != null)
				LogMessage( this, new LogMessageEventArgs( message, level));
		}

		protected void OnError( WBMsg.CMD cmd, WBMsg.RespCode code) {
			if ( Error != null)
				Error( this, new DeviceErrorEventArgs( cmd, null, code));
		}

		protected void OnError( WBMsg.CMD cmd, byte subCommand, WBMsg.RespCode code) {
			if ( Error != null)
				Error( this, new DeviceErrorEventArgs( cmd, subCommand, code));
		}

		protected void OnDataChanged( WBMsg m) {
			if ( DataChanged != null)
				DataChanged( this, new MsgEventArgs( m));
		}

	/** Public Properties **********************************************************************************************/

		public ID DeviceId {
			get { return _id; }
		}

		public string Serial {
			get { return _serial; }
		}

		public Version FirmwareRevision {
			get { return _fwRevision; }
		}

		public bool BootloaderRunning {
			get { return _bootloaderRunning; }
		}
	}
}
