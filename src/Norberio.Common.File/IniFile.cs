using System;
using System.Collections.Generic;
using System.Text;

namespace Norberio.Common.File {

	/**
	  * Plain INI file: [SECTION] lines and KEY=VALUE lines. Reads see the file as it was when
	  * opened; appended values are written, in the order appended, by IniClose.
	  */
	public class IniFile {
		private string _path;

		/** Values read from the file, by section and key (first occurrence wins) */
		private Dictionary<string, string> _values = new Dictionary<string, string>( StringComparer.OrdinalIgnoreCase);

		/** Text to write */
		private StringBuilder _text = new StringBuilder();
		private string _lastSection = null;

		public IniFile( string path) {
			string section = "";
			int i;

			_path = path;

			if ( System.IO.File.Exists( path)) {
				foreach ( string raw in System.IO.File.ReadAllLines( path)) {
					string line = raw.Trim();

					if ( line.StartsWith( "[") && line.EndsWith( "]")) {
						section = line.Substring( 1, line.Length - 2).Trim();
					} else {
						i = line.IndexOf( '=');
						if ( i > 0)
							_values.TryAdd( section + "\n" + line.Substring( 0, i).Trim(), line.Substring( i + 1).Trim());
					}
				}
			}
		}

		/** Returns the value, or "" for a missing section or key */
		public string IniReadValue( string section, string key) {
			string value;

			if ( _values.TryGetValue( section + "\n" + key, out value))
				return value;
			return "";
		}

		public void IniAppendValue( string section, string key, string value) {
			if ( section != _lastSection) {
				if ( _lastSection != null)
					_text.AppendLine();
				_text.AppendLine( "[" + section + "]");
				_lastSection = section;
			}
			_text.AppendLine( key + "=" + value);
		}

		/** Writes the appended values to the file */
		public void IniClose() {
			System.IO.File.WriteAllText( _path, _text.ToString());
		}
	}
}
