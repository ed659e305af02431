namespace Norberio.DevComm {

	/**
	  * A command or reply exchanged with a unit: command, header (destination and source
	  * addresses), response code and payload.
	  */
	public class WBMsg {

		/** Commands */
		public enum CMD : byte {
			/* Base commands */
			OPEN = 0x01,
			CLOSE,
			ECHO,
			SYSTEM,
			MEM_ERASE,
			MEM_READ,
			MEM_WRITE,
			MEM_LIB,
			MEM_SET,
			MEM_CRC,
			COMMIT_FW,
			FIRMWARE_REVISION,
			DEVICE_ID,

			/* Device commands */
			UPDATE_NCO_FREQ = 0x20,
			GET_STATUS,
			NAME,
			GET_CONFIG,
			RX_CONFIG,
			RX_POWER,
			TSQUELCH,
			RX_TUNE_CH_NUM,
			READ_CH,
			GR_MEM,
			AVAILABLE_OPT,
			REMOTE_SCAN,
			SQUELCH,
			SIGNAL_INVERT,
			LINE_MODE,
			COM_LEVEL,
			LINE_LEVEL,
			DAT_LEVEL,
			RSSI_DETECT,
			DISP,
			HP_CONF,
			READ_FREQ,
			CAL_TONE,
			PRESET,
			DEBUG,

			/* Others */
			RF_TUNE = 0x40,
			TEST,
			HP_VOL,
			BOOTLOADER,
			CRESTRON,
			FACTORY_IMAGE,
			LNB_SUPPLY,
			ALERT,
			STATUS,
			WUC,
			MIC_INPUT_GAIN,
			MIC_INPUT_DATA,
			SPEC_SCAN,
			SPECTRUM_THRESH,
			AUTO_GAIN,
			CODE,
			DATE,
			MANUFACTURING_DATA,
			SETUP_OPTS,
			NET_SETTINGS,
			NET_ADDRESS,
			NET_STAT,
		}

		/** Response codes */
		public enum RespCode : byte {
			NONE			= 0,
			/** The unit does not implement the command */
			NOT_IMPLEMENTED	= 1,
			/** Group, channel or index outside the unit's memory */
			OUT_OF_RANGE	= 2,
		}

		/** AVAILABLE_OPT options */
		public enum AvailableOption : byte {
			Nr			= 0,
			NrSelected	= 2,
		}

		/** PRESET operations */
		public enum OpCode : byte {
			Store	= 0,
			Load	= 1,
		}

		/** CAL_TONE flags */
		public enum Flags : byte {
			None	= 0,
			RxTone	= 1,
		}

		/** DEBUG sub-commands: RxMsg matches the replies by these numbers */
		public enum DebugSubCommand : byte {
			ModelId						= 0,
			Serial						= 1,
			RfMemFilterDacCtrl			= 6,
			RssiRxCalibration			= 8,
			NrEnable					= 11,
			CodecGainCtrl				= 14,
			RssiAdc						= 19,
			SwitchToDspDebugProtocol	= 20,
			ReadTimer					= 21,
			MemHeaderMsg				= 22,
			Diversity					= 23,
		}

		public class MsgHeader {
			private byte _dest;
			private byte _source;

			/** Address the message goes to: 0 for the unit and RX1, 1 for RX2 */
			public byte Dest {
				get { return _dest; }
				set { _dest = value; }
			}

			/** Address the reply comes from: the replying receiver, 0 for the unit */
			public byte Source {
				get { return _source; }
				set { _source = value; }
			}
		}

		private CMD _command;
		private RespCode _respCode;
		private MsgHeader _header;
		private byte[] _payload;

		public static WBMsg Create( CMD cmd, byte dest, byte[] data) {
			WBMsg m = new WBMsg();

			m._command = cmd;
			m._respCode = RespCode.NONE;
			m._header = new MsgHeader();
			m._header.Dest = dest;
			m._payload = data ?? new byte[ 0];

			return m;
		}

		public CMD Command {
			get { return _command; }
		}

		public RespCode ResponseCode {
			get { return _respCode; }
			set { _respCode = value; }
		}

		public MsgHeader Header {
			get { return _header; }
		}

		public byte[] Payload {
			get { return _payload; }
		}

		/** Payload length, 0 without payload */
		public int PayloadSize {
			get { return _payload.Length; }
		}
	}
}
