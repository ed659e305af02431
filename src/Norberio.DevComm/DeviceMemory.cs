/*
 * Holds one memory area's start and end addresses, its type, its block size and whether it can be
 * erased, all fixed at construction and exposed read-only.
 */
namespace Norberio.DevComm {

	public enum MemType {
		Flash,
		ExtMb,
	}

	/**
	  * One memory area of a device, as its driver declares it.
	  */
	public class DeviceMemory {
		private int _start;
		private int _end;
		private MemType _type;
		private int _blockSize;
		private bool _erasable;

		/// <summary>
		/// Values are stored as given, with no check that start precedes end.
		/// </summary>
		public DeviceMemory( int start, int end, MemType type, int blockSize, bool erasable) {
			_start		= start;
			_end		= end;
			_type		= type;
			_blockSize	= blockSize;
			_erasable	= erasable;
		}

		public int Start {
			get { return _start; }
		}
		public int End {
			get { return _end; }
		}
		public MemType Type {
			get { return _type; }
		}
		public int BlockSize {
			get { return _blockSize; }
		}
		public bool Erasable {
			get { return _erasable; }
		}
	}
}
