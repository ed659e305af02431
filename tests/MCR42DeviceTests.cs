using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using Norberio.DevComm;
using Norberio.Devices.MCR42;
using Stubs;
using Xunit;

using RxAd = Norberio.Devices.MCR42.MCR42Device.RxAd;

/**
  * MCR42Device joined to the stand-in in stubs/ as the example joins them: each call is
  * followed by the stand-in's Pump().
  */
public class MCR42DeviceTests : IDisposable {
	private MCR42StandIn _unit = new MCR42StandIn();
	private MCR42Device _dev;
	private int _replies;
	private List<DeviceErrorEventArgs> _errors = new List<DeviceErrorEventArgs>();
	private List<string> _warnings = new List<string>();
	/// <summary>
	/// GetTempFileName creates an empty file; Dispose deletes it after each test.
	/// </summary>
	private string _path = Path.GetTempFileName();

	public MCR42DeviceTests() {
		_dev = new MCR42Device( _unit);
		_unit.RxByMe += ( s, e) => _replies++;
		_dev.Error += ( s, e) => _errors.Add( e);
		_dev.LogMessage += ( s, e) => _warnings.Add( e.Message);
	}

	public void Dispose() {
		File.Delete( _path);
	}

	/** Runs a call, pumps the stand-in and returns the number of replies */
	private int Run( Action call) {
		// Reset before the call so the returned count covers only the replies to this call.
		_replies = 0;
		call();
		_unit.Pump();
		return _replies;
	}

	private int Count( Action<EventHandler> subscribe, Action call) {
		int n = 0;
		// Subscribed before Run so events raised during Pump are counted; the handler stays
		// subscribed afterwards.
		subscribe( ( s, e) => n++);
		Run( call);
		return n;
	}

	private void ReadAll() {
		Run( () => _dev.ReadChMem());
	}

	private void WriteWdf( string text) {
		File.WriteAllText( _path, text);
	}

	private static string Sections( Func<int, string> body) {
		// One section per group, e.g. "[GROUP00]\n" + body(0) up to "[GROUP39]\n" + body(39) for
		// 40 groups.
		return string.Concat( Enumerable.Range( 0, MCR42Device.GR_COUNT).Select( gr => string.Format( "[GROUP{0:D2}]\n", gr) + body( gr)));
	}

	/** A link on which the unit answers each command before the driver sends the next one */
	private class AnsweringLink : ITransmitterDevice {
		public event WBMsgEventHandler RxByMe;
		private MCR42StandIn _unit;

		public AnsweringLink( MCR42StandIn unit) {
			_unit = unit;
			// Replies are raised with the link as sender.
			_unit.RxByMe += ( s, e) => RxByMe( this, e);
		}

		public void Send( WBMsg msg) {
			_unit.Send( msg);
			// Pumping inside Send delivers each reply while the driver is still in its send loop,
			// unlike Run, which pumps after the call.
			_unit.Pump();
		}
	}

	/* Browsing */

	[Fact]
	public void BrowseWithWrongPasswordReadsUserModeSettingsAndBothReceivers() {
		Assert.Equal( 1, Count( h => _dev.BrowseCompleted += h, () => _dev.BrowseDevice( "wrong")));

		Assert.Equal( 2, _dev.DeviceConfig.RxNum);
		Assert.Equal( 40, _dev.DeviceConfig.GrCount);
		Assert.Equal( 60, _dev.DeviceConfig.ChCount);
		Assert.True( _dev.ComPresent);
		Assert.Equal( MCR42Device.RxPowerMode.Rx1Rx2, _dev.RxPower);
		Assert.Equal( 30, _dev.LcdTimeout);
		Assert.Equal( -10, _dev.HpVolume);
		Assert.True( _dev.LineAnalog);
		// Numbers 0, 1, 2 and 4 only: 3 is not among RX2's available NRs.
		Assert.Equal( new[] { 0, 1, 2, 4 }, _dev.RX[ 1].AvailableNr.Cast<Nr>().Select( n => (int)n.Number));
		Assert.Equal( "MCR42  ", _dev.DeviceId.Model);
		Assert.Equal( new Version( 1, 4), _dev.FirmwareRevision);
		Assert.Equal( "RX1", _dev.RX[ 0].Name);
		Assert.Equal( 470, _dev.RX[ 0].RxConfig.MinFreqMHz);
		Assert.Equal( "RX2", _dev.RX[ 1].Name);
		Assert.Equal( 560, _dev.RX[ 1].RxConfig.MaxFreqMHz);
		Assert.Equal( 12500, _dev.RX[ 1].RxConfig.PllStepHz);
		Assert.Equal( -10, _dev.RX[ 1].Aes3Level);
		// User mode: no OPEN (which the unit refuses) and no factory reads
		Assert.Empty( _errors);
		Assert.Null( _dev.Serial);
	}

	[Fact]
	public void BrowseOfUnitInBootloaderEndsAtOnce() {
		_unit.BootloaderRunning = true;

		Assert.Equal( 1, Count( h => _dev.BrowseCompleted += h, () => _dev.BrowseDevice( "")));
		Assert.True( _dev.BootloaderRunning);
		Assert.Equal( 0, _dev.DeviceConfig.RxNum);
		// A unit in bootloader gets three replies and no receiver data, so RxNum stays 0.
		Assert.Equal( 3, _replies);
	}

	[Fact]
	public void BrowsedUnitIsBrowsedAgainOnlyAfterResetData() {
		Run( () => _dev.BrowseDevice( ""));

		// A second browse sends nothing and gets no reply.
		Assert.Equal( 0, Run( () => _dev.BrowseDevice( "")));
		_dev.ResetData();
		Assert.Equal( 1, Count( h => _dev.BrowseCompleted += h, () => _dev.BrowseDevice( "")));
	}

	/* Channel memory */

	[Fact]
	public void ReadChMemReadsEveryGroupAndChannel() {
		int groups = 0, channels = 0;
		_dev.GrMemRead += ( s, e) => groups++;
		_dev.ChMemRead += ( s, e) => channels++;

		Assert.Equal( 1, Count( h => _dev.AllChMemRead += h, ReadAll));
		Assert.Equal( 40, groups);
		// 40 groups × 60 channels = 2400 channel events.
		Assert.Equal( 2400, channels);
		Assert.Equal( "GROUP39", _dev.ChMem.Groups[ 39].Name);
		Assert.Equal( "Plan 39", _dev.ChMem.Groups[ 39].Descr);
		Assert.Equal( 501550000, _dev.ChMem.Groups[ 1].Channels[ 2].Freq);
		Assert.False( _dev.ChMem.Groups[ 1].Channels[ 2].IsHidden);

		// Replies that come while the reads are still being sent are counted too
		MCR42Device answered = new MCR42Device( new AnsweringLink( new MCR42StandIn()));
		int done = 0;
		answered.AllChMemRead += ( s, e) => done++;
		answered.ReadChMem();
		Assert.Equal( 1, done);
		Assert.Equal( 501550000, answered.ChMem.Groups[ 1].Channels[ 2].Freq);
	}

	[Fact]
	public void ReadChGroupRequestsOnlyWhatIsNotRead() {
		int events = 0;
		_dev.ChMemRead += ( s, e) => events++;
		_dev.GrMemRead += ( s, e) => events++;

		// One group header and 60 channels give 61 replies.
		Assert.Equal( 61, Run( () => _dev.ReadChGroup( 3)));
		Assert.Equal( 0, Run( () => _dev.ReadChGroup( 3)));
		// The second call sends nothing yet raises the 61 events again from the memory already
		// read: 2 × 61 = 122.
		Assert.Equal( 122, events);
		Assert.Equal( 504575000, _dev.ChMem.Groups[ 3].Channels[ 3].Freq);
	}

	[Fact]
	public void WriteChMemWritesReadEntriesOnly() {
		ChMem mem = new ChMem( MCR42Device.GR_COUNT, MCR42Device.CH_COUNT);
		mem.Groups[ 2].Channels[ 5].Freq = 520000000;
		mem.Groups[ 2].Channels[ 5].IsHidden = true;

		Assert.Equal( 1, Count( h => _dev.AllChMemWritten += h, () => _dev.WriteChMem( mem, false)));
		// Only the channel set on the new ChMem is sent, so a single reply comes back and its
		// neighbour keeps 503100000.
		Assert.Equal( 1, _replies);
		ReadAll();
		Assert.Equal( 520000000, _dev.ChMem.Groups[ 2].Channels[ 5].Freq);
		Assert.True( _dev.ChMem.Groups[ 2].Channels[ 5].IsHidden);
		Assert.Equal( 503100000, _dev.ChMem.Groups[ 2].Channels[ 4].Freq);

		// Replies that come while the writes are still being sent complete the write too
		MCR42Device answered = new MCR42Device( new AnsweringLink( new MCR42StandIn()));
		Assert.Equal( 1, Count( h => answered.AllChMemWritten += h, () => answered.WriteChMem( mem, false)));
	}

	[Fact]
	public void WriteChMemChecksValuesAndCountsErrorReplies() {
		Run( () => _dev.BrowseDevice( ""));
		ChMem mem = new ChMem( MCR42Device.GR_COUNT, MCR42Device.CH_COUNT);
		mem.Groups[ 0].Channels[ 0].Freq = 600000000;	// above RX1
		mem.Groups[ 0].Channels[ 1].Freq = 520010000;	// off RX1's 25 kHz step
		mem.Groups[ 0].Channels[ 2].Freq = 520000000;

		Assert.Equal( 1, Count( h => _dev.AllChMemWritten += h, () => _dev.WriteChMem( mem, true)));
		// Checked, only the 520 MHz entry is sent: one reply.
		Assert.Equal( 1, _replies);

		// Unchecked, the unit refuses 600 MHz: the error reply still completes the write
		Assert.Equal( 1, Count( h => _dev.AllChMemWritten += h, () => _dev.WriteChMem( mem, false)));
		// The unit's refusal of 600 MHz raises no Error event, and channel 0 keeps its old
		// 500000000.
		Assert.Empty( _errors);
		ReadAll();
		Assert.Equal( 500000000, _dev.ChMem.Groups[ 0].Channels[ 0].Freq);
		Assert.Equal( 520010000, _dev.ChMem.Groups[ 0].Channels[ 1].Freq);
	}

	[Fact]
	public void WriteGrHeaderWritesHeaderAndRefusesLongFields() {
		Run( () => _dev.WriteGrHeader( 3, true, false, "NEWNAME"));

		Assert.Equal( "NEWNAME", _dev.ChMem.Groups[ 3].Name);
		Assert.True( _dev.ChMem.Groups[ 3].IsLocked);
		Assert.False( _dev.ChMem.Groups[ 3].IsHidden);
		Assert.Equal( "", _dev.ChMem.Groups[ 3].Descr);
		// Nine characters are refused as a name, while seven are accepted above.
		Assert.Throws<Exception>( () => _dev.WriteGrHeader( 3, false, false, "NINECHARS"));
		Assert.Throws<Exception>( () => _dev.SendCmd_WriteGrHeader( 3, false, false, "A", new string( 'd', 33)));
		// The refused calls sent nothing: no replies are pending.
		Assert.Equal( 0, Run( () => {}));
	}

	[Fact]
	public void SaveChMemToWdfWritesNamesKhzAndInvertedFlags() {
		ReadAll();
		_dev.ChMem.Groups[ 0].IsLocked = true;
		_dev.ChMem.Groups[ 0].Channels[ 1].IsHidden = true;

		_dev.SaveChMemToWDF( _path);

		string[] lines = File.ReadAllLines( _path);
		Assert.Equal( 40, lines.Count( l => l.StartsWith( "[GROUP")));
		int g0 = Array.IndexOf( lines, "[GROUP00]");
		// Frequencies are written in kHz (500000 = 500000000 Hz). Flags are inverted: the locked
		// group reads LOCK=0, the hidden channel 1 CH01_HIDDEN=0.
		Assert.Equal( new[] { "NAME=GROUP00", "DESCRIPTION=Plan 0", "LOCK=0", "HIDDEN=1", "CH00=500000", "CH00_LOCK=1", "CH00_HIDDEN=1",
							  "CH01=500025", "CH01_LOCK=1", "CH01_HIDDEN=0" }, lines.Skip( g0 + 1).Take( 10));
	}

	[Fact]
	public void WdfSavedAndEditedLoadsBackIntoTheUnit() {
		Run( () => _dev.BrowseDevice( ""));
		ReadAll();
		int[] before = _dev.ChMem.Groups.SelectMany( g => g.Channels).Select( c => c.Freq).ToArray();
		_dev.SaveChMemToWDF( _path);
		// CH00=501500 is group 1 channel 0, entry 1 × 60 + 0 = 60 of the flattened list.
		File.WriteAllText( _path, File.ReadAllText( _path).Replace( "NAME=GROUP01", "NAME=EDITED").Replace( "CH00=501500", "CH00=520000"));

		Assert.Equal( 1, Count( h => _dev.AllChMemWritten += h, () => _dev.WriteChMemFromWDF( _path)));
		// One reply per group header and per channel: 40 + 2400.
		Assert.Equal( 40 + 2400, _replies);
		Assert.Empty( _warnings);
		ReadAll();
		before[ 60] = 520000000;
		Assert.Equal( before, _dev.ChMem.Groups.SelectMany( g => g.Channels).Select( c => c.Freq));
		Assert.Equal( "EDITED", _dev.ChMem.Groups[ 1].Name);
		Assert.Equal( "Plan 1", _dev.ChMem.Groups[ 1].Descr);

		MCR42Device answered = new MCR42Device( new AnsweringLink( new MCR42StandIn()));
		answered.BrowseDevice( "");
		Assert.Equal( 1, Count( h => answered.AllChMemWritten += h, () => answered.WriteChMemFromWDF( _path)));
	}

	[Fact]
	public void WriteChMemFromWdfWarnsAndSkipsBadFrequencies() {
		Run( () => _dev.BrowseDevice( ""));
		// 520012.5 kHz is on RX2's 12.5 kHz step, not on RX1's 25 kHz step
		WriteWdf( "[GROUP00]\nCH00=600000\nCH01=520012.5\nCH02=520000\n");

		Assert.Equal( 1, Count( h => _dev.AllChMemWritten += h, () => _dev.WriteChMemFromWDF( _path)));
		// Bad entries give one warning each in file order and are skipped, so channels 0 and 1
		// keep 500000000 and 500025000.
		Assert.Equal( 2, _warnings.Count);
		Assert.Contains( "out of device frequency range", _warnings[ 0]);
		Assert.Contains( "not multiple of RX0 Pll Step", _warnings[ 1]);
		ReadAll();
		Assert.Equal( 500000000, _dev.ChMem.Groups[ 0].Channels[ 0].Freq);
		Assert.Equal( 500025000, _dev.ChMem.Groups[ 0].Channels[ 1].Freq);
		Assert.Equal( 520000000, _dev.ChMem.Groups[ 0].Channels[ 2].Freq);
	}

	[Fact]
	public void WriteChMemFromWdfRefusesHiddenFilesAndSendsNothing() {
		Run( () => _dev.BrowseDevice( ""));

		// HIDDEN=0 hides every group (the flag is inverted), and such a file is refused before
		// anything is sent.
		WriteWdf( Sections( gr => "HIDDEN=0\n"));
		Assert.Throws<Exception>( () => _dev.WriteChMemFromWDF( _path));
		Assert.Equal( 0, Run( () => {}));

		// Group 7 has no HIDDEN line but each of its channels is hidden; the error names that
		// group.
		WriteWdf( Sections( gr => gr == 7 ? string.Concat( Enumerable.Range( 0, MCR42Device.CH_COUNT).Select( ch => string.Format( "CH{0:D2}_HIDDEN=0\n", ch))) : "HIDDEN=0\n"));
		Exception e = Assert.Throws<Exception>( () => _dev.WriteChMemFromWDF( _path));
		Assert.Contains( "group 7", e.Message);
		Assert.Equal( 0, Run( () => {}));
	}

	[Fact]
	public void SaveChMemFromWdfWritesTheFile() {
		Run( () => _dev.BrowseDevice( ""));
		WriteWdf( "[GROUP05]\nNAME=STRICT\nHIDDEN=1\nLOCK=1\nCH00=520000\n");

		// One reply for the group header and one for channel 0.
		Assert.Equal( 2, Run( () => _dev.SaveChMemFromWDF( _path)));
		ReadAll();
		Assert.Equal( "STRICT", _dev.ChMem.Groups[ 5].Name);
		Assert.Equal( 520000000, _dev.ChMem.Groups[ 5].Channels[ 0].Freq);
	}

	[Fact]
	public void SaveChMemFromWdfThrowsOnFirstBadValueAndSendsNothing() {
		Run( () => _dev.BrowseDevice( ""));

		WriteWdf( "[GROUP00]\nCH00=520000\n[GROUP01]\nNAME=TOOLONGNAME\n");
		// The bad name in GROUP01 throws before the valid GROUP00 entry is sent.
		Assert.Throws<Exception>( () => _dev.SaveChMemFromWDF( _path));
		Assert.Equal( 0, Run( () => {}));

		WriteWdf( "[GROUP00]\nCH00=520000\nCH01=520010\n");
		Exception e = Assert.Throws<Exception>( () => _dev.SaveChMemFromWDF( _path));
		Assert.Contains( "Pll Step", e.Message);
		Assert.Equal( 0, Run( () => {}));
	}

	/* Base and receiver settings */

	[Fact]
	public void BaseSettingsWriteEndsInTheUnitsReply() {
		int changed = 0;
		_dev.DataChanged += ( s, e) => changed++;

		Run( () => {
			_dev.SendCmd_WriteRxPower( MCR42Device.RxPowerMode.Rx2);
			_dev.SendCmd_WriteDisplay( 5, 12);
			_dev.SendCmd_WriteHpConfig( -3, MCR42Device.HpRxSel.Rx1_L_Rx2_R, MCR42Device.HpSigSel.TSqLine);
			_dev.SendCmd_WriteLineMode( false);
		});

		// Each of the four replies raises DataChanged once.
		Assert.Equal( 4, changed);
		Assert.Equal( MCR42Device.RxPowerMode.Rx2, _dev.RxPower);
		Assert.Equal( 5, _dev.LcdContrast);
		Assert.Equal( 12, _dev.LcdTimeout);
		Assert.Equal( -3, _dev.HpVolume);
		Assert.Equal( MCR42Device.HpRxSel.Rx1_L_Rx2_R, _dev.HpRxSelection);
		Assert.Equal( MCR42Device.HpSigSel.TSqLine, _dev.HpSigSelection);
		Assert.False( _dev.LineAnalog);
	}

	[Fact]
	public void Rx2SettingsWriteEndsInItsReply() {
		int changed = 0;
		_dev.DataChanged += ( s, e) => changed++;
		Run( () => _dev.SendCmd_ReadNrEnum());
		MCR42Rx rx = _dev.RX[ 1];

		Assert.Equal( 13, Run( () => {
			_dev.SendCmd_WriteName( RxAd.Rx2, "Stage left long");
			_dev.SendCmd_WriteTuneFreq( RxAd.Rx2, 520.0125);
			_dev.SendCmd_ReadStatus( RxAd.Rx2);
			_dev.SendCmd_WriteSquelch( RxAd.Rx2, 7);
			_dev.SendCmd_WriteToneSquelch( RxAd.Rx2, MCR42Rx.TSQ.On, new MCR42Rx.TsqConfig( 1, 2));
			_dev.SendCmd_WriteSelectNr( RxAd.Rx2, 3);
			_dev.SendCmd_WriteSigInversion( RxAd.Rx2, true);
			_dev.SendCmd_WriteComLevel( RxAd.Rx2, -6);
			_dev.SendCmd_WriteLineLevel( RxAd.Rx2, 4);
			_dev.SendCmd_WriteAes3Level( RxAd.Rx2, -20);
			_dev.SendCmd_WriteCalTone( RxAd.Rx2, true);
			_dev.SendCmd_WriteRssiDetector( RxAd.Rx2, MCR42Device.RssiDetector.Min);
			_dev.SendCmd_ReadRxConfig( RxAd.Rx2);
		}));

		// One change from ReadNrEnum and one for each of the 13 replies.
		Assert.Equal( 1 + 13, changed);
		// The name is cut to 12 characters.
		Assert.Equal( "Stage left l", rx.Name);
		// 520.0125 MHz is 520012500 Hz, on RX2's 12.5 kHz step.
		Assert.Equal( 520012500, rx.TuneFreq);
		Assert.Equal( 5, rx.RfLevelA);
		Assert.Equal( -60, rx.AudioLevel);
		Assert.Equal( 7, rx.Squelch);
		Assert.Equal( MCR42Rx.TSQ.On, rx.ToneSquelch);
		Assert.Equal( 2, rx.ToneSquelchConfig.Byte1);
		Assert.Equal( 3, rx.SelectedNr);
		Assert.True( rx.SigInversion);
		Assert.Equal( -6, rx.ComLevel);
		Assert.Equal( 4, rx.LineLevel);
		Assert.Equal( -20, rx.Aes3Level);
		Assert.True( rx.CalTone);
		Assert.Equal( MCR42Device.RssiDetector.Min, rx.RssiDetector);
		Assert.Equal( 500, rx.RxConfig.MinFreqMHz);
		// The writes to RX2 leave RX1 untouched.
		Assert.Equal( "", _dev.RX[ 0].Name);

		// Tuning a channel of group 0 tunes onto its carrier
		Run( () => {
			_dev.SendCmd_WriteTuneCh( RxAd.Rx2, 0, 5);
			_dev.SendCmd_ReadTuneFreq( RxAd.Rx2);
			_dev.SendCmd_ReadStatus( RxAd.Rx2);
		});
		Assert.Equal( 5, rx.TuneChannel);
		// Channel 5 of group 0 lies at 500000000 + 5 × 25000 = 500125000 Hz.
		Assert.Equal( 500125000, rx.TuneFreq);
		Assert.Equal( 60, rx.RfLevelB);
	}

	[Fact]
	public void RemoteScanLeavesItsPointsOnTheReceiver() {
		// 499.975 to 500.05 MHz in 25000 Hz steps gives four points; the detector is Max while
		// scanning.
		Run( () => _dev.SendCmd_StartRemoteScan( RxAd.Rx1, 499.975, 500.05, 25000, 100));

		Assert.Equal( MCR42Device.RssiDetector.Max, _dev.RX[ 0].RssiDetector);
		Assert.Equal( new[] { 499975000, 500000000, 500025000, 500050000 }, _dev.RX[ 0].ScanPoints.Select( p => p.Freq));
		Assert.Equal( new sbyte[] { 5, 60, 60, 60 }, _dev.RX[ 0].ScanPoints.Select( p => p.Level));

		Run( () => _dev.SendCmd_StopRemoteScan( RxAd.Rx1));
		// Stopping keeps the points and sets the detector back to Single.
		Assert.Equal( 4, _dev.RX[ 0].ScanPoints.Count);
		Assert.Equal( MCR42Device.RssiDetector.Single, _dev.RX[ 0].RssiDetector);

		// A new start clears the points of the last scan
		Run( () => _dev.SendCmd_StartRemoteScan( RxAd.Rx1, 500.0, 500.025, 25000, 100));
		// 500.0 to 500.025 MHz gives two points.
		Assert.Equal( 2, _dev.RX[ 0].ScanPoints.Count);
	}

	[Fact]
	public void PresetLoadBringsTheSavedSettingsBack() {
		Run( () => _dev.BrowseDevice( ""));
		Run( () => _dev.SendCmd_SavePreset( 1));
		Run( () => {
			_dev.SendCmd_WriteRxPower( MCR42Device.RxPowerMode.Rx1);
			_dev.SendCmd_WriteName( RxAd.Rx2, "Changed");
		});

		Run( () => _dev.SendCmd_LoadPreset( 1));

		// Loading preset 1 restores both values changed after the save.
		Assert.Equal( MCR42Device.RxPowerMode.Rx1Rx2, _dev.RxPower);
		Assert.Equal( "RX2", _dev.RX[ 1].Name);
	}

	/* Factory data */

	[Fact]
	public void DebugIdAndSerialAreWrittenAndReadBack() {
		Run( () => {
			_dev.SendCmd_WriteDebugID( new WDevice.ID( "TEST42", 'B', 3, 4));
			_dev.SendCmd_WriteDebugSerial( "SN-0123456789ABC");
		});
		Run( () => {
			_dev.SendCmd_ReadDebugID();
			_dev.SendCmd_ReadDebugSerial();
		});

		// The model comes back padded to seven characters, as "MCR42  " does in browsing.
		Assert.Equal( "TEST42 ", _dev.DeviceId.Model);
		Assert.Equal( 'B', _dev.DeviceId.Option);
		Assert.Equal( 3, _dev.DeviceId.HWRev);
		Assert.Equal( 4, _dev.DeviceId.HWClass);
		Assert.Equal( "SN-0123456789ABC", _dev.Serial);
	}

	[Fact]
	public void RfMemoryIsWrittenAndReadBack() {
		List<RfMemEventArgs> read = new List<RfMemEventArgs>();
		_dev.RfMemRead += ( s, e) => read.Add( e);
		RfFilter.RfFilterDac dac = new RfFilter.RfFilterDac();
		dac.DacRxB[ 1] = 9;

		Run( () => {
			_dev.SendCmd_WriteRfMemPll( RxAd.Rx2, new PllSetup( 500, 560, 19200000, 7));
			_dev.SendCmd_WriteCodecGainMem( RxAd.Rx2, 4, 5);
			_dev.SendCmd_WriteRfMemRssiDbuV( RxAd.Rx2, 7, -3);
			_dev.SendCmd_WriteRfMemRssiAdc( RxAd.Rx2, 2, 100, 101);
			_dev.SendCmd_WriteRfMemFilterFreq( RxAd.Rx2, 7, 555);
			_dev.SendCmd_WriteRfMemFilterDac( RxAd.Rx2, 3, dac);
		});
		// Each of the six writes is followed by an RfMemRead; the fourth is the RSSI ADC write at
		// index 2.
		Assert.Equal( 6, read.Count);
		Assert.Equal( RfMem.MemType.RSSI_ADC, read[ 3].Type);
		Assert.Equal( 2, read[ 3].Index);

		// A second driver on the unit reads what the unit stored
		List<RfMemEventArgs> browsed = new List<RfMemEventArgs>();
		MCR42Device other = new MCR42Device( _unit);
		other.RfMemRead += ( s, e) => browsed.Add( e);
		Run( () => other.BrowseDebugData( RxAd.Rx2));

		RfMem mem = other.RX[ 1].RfMem;
		Assert.Equal( 2 * RfFilter.RF_FILTER_CAL_NUM + 2 * Rssi.RSSI_CAL_NUM + 2, browsed.Count);
		// Every event carries index 1, the index of RX2.
		Assert.All( browsed, e => Assert.Equal( 1, e.Rx));
		Assert.Equal( 19200000, mem.PllSetup.xTal);
		Assert.Equal( 7, mem.PllSetup.RDiv);
		Assert.Equal( 5, mem.Gain.GainB);
		Assert.Equal( -3, mem.Rssi.DbuV[ 7]);
		Assert.Equal( 101, mem.Rssi.Adc[ 2, 1]);
		Assert.Equal( 555, mem.Filter.Freq[ 7]);
		Assert.Equal( 9, mem.Filter.RfDac[ 3].DacRxB[ 1]);
		Assert.Equal( 0x5678, other.RX[ 1].ExtMemCopy2Header.Crc);
		// RX1 was not browsed, so it has no PLL setup.
		Assert.Null( other.RX[ 0].RfMem.PllSetup);
	}

	[Fact]
	public void FactoryControlsRaiseTheirEvents() {
		int adc = 0, calibrated = 0, protocol = 0;
		uint ms = 0;
		_dev.RssiAdcChanged += ( s, e) => adc++;
		_dev.RssiCalibrationCompleted += ( s, e) => calibrated++;
		_dev.ProtocolChanged += ( s, e) => protocol++;
		// One is added so that a tick of 0 ms still shows as received.
		_dev.TimerTick += ( s, e) => ms = e.MSec + 1;
		byte[] mask = new byte[ MCR42Device.NR_EN_BIT_MASK_BYTE_SIZE];
		// 0x81 sets bits 0 and 7 of byte 1, i.e. NR 1 × 8 + 0 = 8 and 1 × 8 + 7 = 15.
		mask[ 1] = 0x81;

		Run( () => {
			_dev.SendCmd_ReadRssiAdc( RxAd.Rx1);
			_dev.SendCmd_ReadRssiAdc( RxAd.Rx1);
		});
		// Two reads in one pump raise RssiAdcChanged once; after retuning to 530 MHz another read
		// raises it again.
		Assert.Equal( 1, adc);
		Assert.Equal( 180, _dev.RX[ 0].AdcRssiA);
		Run( () => {
			_dev.SendCmd_WriteTuneFreq( RxAd.Rx1, 530);
			_dev.SendCmd_ReadRssiAdc( RxAd.Rx1);
			_dev.SendCmd_WriteDebugRssiCalibration( 2, 3);
			_dev.SendCmd_SwitchToDspDebugProtocol();
			_dev.SendCmd_ReadTimerTick();
			_dev.SendCmd_WriteCodecGainCtrl( RxAd.Rx1, 1, 2);
			_dev.SendCmd_WriteRfMemFilterDacCtrl( RxAd.Rx1, new RfFilter.RfFilterDac());
			_dev.SendCmd_WriteDiversityCtrl( RxAd.Rx2, true, MCR42Device.DiversitySel.SelB);
			_dev.SendCmd_WriteNrBitMask( mask);
			_dev.SendCmd_ReadNrEnum();
			_dev.SendCmd_ReadCopyAreaHeader( MCR42Device.MemIdx.ExtMb);
		});

		Assert.Equal( 2, adc);
		Assert.Equal( 15, _dev.RX[ 0].AdcRssiB);
		Assert.Equal( 1, calibrated);
		Assert.Equal( 1, protocol);
		Assert.NotEqual( 0u, ms);
		Assert.True( _dev.AutoDiversity);
		Assert.Equal( MCR42Device.DiversitySel.SelB, _dev.RX[ 1].Diversity);
		Assert.Equal( mask, _dev.NrEnableBitMask);
		Assert.Equal( new[] { 8, 15 }, _dev.RX[ 0].AvailableNr.Cast<Nr>().Select( n => (int)n.Number));
		Assert.Equal( 0x1234, _dev.MbMemCopy1Header.Crc);
		Assert.Equal( 2, _dev.MbMemCopy2Header.Version);
		Assert.Empty( _errors);
		Assert.Throws<Exception>( () => _dev.SendCmd_WriteNrBitMask( new byte[ 31]));
	}

	/* Errors and addresses */

	[Fact]
	public void ErrorReplyRaisesErrorWithCommandAndSubCommand() {
		Run( () => {
			// Group 45 lies beyond the 40 groups and gets OUT_OF_RANGE.
			_dev.SendCmd_ReadGrHeader( 45);
			_dev.SendCmd_ReadRfMemRssiDbuV( RxAd.Rx1, 20);
			_dev.SendCmd_Open( "x");
		});

		Assert.Equal( WBMsg.CMD.GR_MEM, _errors[ 0].Command);
		// GR_MEM errors carry no sub-command; DEBUG errors carry the RfMem type as one.
		Assert.Null( _errors[ 0].SubCommand);
		Assert.Equal( WBMsg.RespCode.OUT_OF_RANGE, _errors[ 0].ResponseCode);
		Assert.Equal( WBMsg.CMD.DEBUG, _errors[ 1].Command);
		Assert.Equal( (byte)RfMem.MemType.RSSI_DBUV, _errors[ 1].SubCommand);
		Assert.Equal( WBMsg.CMD.OPEN, _errors[ 2].Command);
		Assert.Equal( WBMsg.RespCode.NOT_IMPLEMENTED, _errors[ 2].ResponseCode);
	}

	[Fact]
	public void CombineAddressAndGetIndexFromAd() {
		Assert.Equal( 0x7F001234, MCR42Device.CombineAddress( 0x7F001234, MCR42Device.MemoryType.Flash));
		// Flash keeps the address; other types replace the top byte with 0x01, 0x02 or 0x03 and
		// keep the low 24 bits.
		Assert.Equal( 0x01001234, MCR42Device.CombineAddress( 0x7F001234, MCR42Device.MemoryType.ExtMb));
		Assert.Equal( 0x02001234, MCR42Device.CombineAddress( 0x7F001234, MCR42Device.MemoryType.ExtRx1));
		Assert.Equal( 0x03001234, MCR42Device.CombineAddress( 0x7F001234, MCR42Device.MemoryType.ExtRx2));
		Assert.Equal( 0, MCR42Device.GetIndexFromAd( RxAd.Rx1));
		Assert.Equal( 1, MCR42Device.GetIndexFromAd( RxAd.Rx2));
		// Only Rx1 and Rx2 map to an index (0 and 1); any other value throws.
		Assert.Throws<Exception>( () => MCR42Device.GetIndexFromAd( (RxAd)2));
	}
}
