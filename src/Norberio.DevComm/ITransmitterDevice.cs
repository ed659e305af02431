using System;

namespace Norberio.DevComm {

	/** Message received event */
	public delegate void WBMsgEventHandler( object sender, MsgEventArgs e);

	public class MsgEventArgs : EventArgs {
		private WBMsg _message;

		public MsgEventArgs( WBMsg message) {
			_message = message;
		}

		public WBMsg Message {
			get { return _message; }
		}
	}

	/**
	  * The link to the unit, handed in by the caller: it sends commands and raises RxByMe for
	  * each reply.
	  */
	public interface ITransmitterDevice {
		event WBMsgEventHandler RxByMe;

		void Send( WBMsg msg);
	}
}
