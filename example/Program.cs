/*
 * Runs the MCR42 driver end to end against a unit object. It hooks the driver's events to console
 * output, browses the unit, then reads and prints part of the channel memory. It then saves that
 * memory to a WDF file, writes the file back to the unit and reads the memory again. Each request
 * is followed by unit.Pump() before its results are printed.
 */
using System;

using Norberio.Devices.MCR42;
using Stubs;

/**
  * Example: drives MCR42Device against the stand-in for the unit in stubs/. Browses in user
  * mode, reads the channel memory, saves it to a WDF file (first argument) and loads it back.
  */
class Program {
	static void Main( string[] args) {
		string path = args.Length > 0 ? args[ 0] : "mcr42.wdf";
		MCR42StandIn unit = new MCR42StandIn();
		MCR42Device dev = new MCR42Device( unit);
		int gr, ch;

		dev.Activity += ( s, e) => {
			// Prints only the first and last report of each activity: with Total 5, Done 0 and 5
			// are printed and 1 to 4 are skipped.
			if ( e.Done == 0 || e.Done == e.Total)
				Console.WriteLine( "  progress {0}/{1} {2}", e.Done, e.Total, e.Text);
		};
		dev.LogMessage += ( s, e) => Console.WriteLine( "  log {0}: {1}", e.Level, e.Message);
		dev.Error += ( s, e) => Console.WriteLine( "  error {0} {1}: {2}", e.Command, e.SubCommand, e.ResponseCode);
		dev.BrowseCompleted += ( s, e) => Console.WriteLine( "Browse completed");
		dev.AllChMemRead += ( s, e) => Console.WriteLine( "Channel memory read");
		dev.AllChMemWritten += ( s, e) => Console.WriteLine( "Channel memory written");

		dev.BrowseDevice( "");
		unit.Pump();
		Console.WriteLine( "Unit {0}, firmware {1}: {2} receivers, {3} groups, {4} channels, base {5}, RX power {6}",
			dev.DeviceId.Model.Trim(), dev.FirmwareRevision, dev.DeviceConfig.RxNum, dev.DeviceConfig.GrCount,
			dev.DeviceConfig.ChCount, dev.DeviceConfig.Base, dev.RxPower);
		foreach ( MCR42Rx rx in dev.RX)
			Console.WriteLine( "  {0}: {1} - {2} MHz, step {3} Hz, tuned to group {4} channel {5}", rx.Name, rx.RxConfig.MinFreqMHz,
				rx.RxConfig.MaxFreqMHz, rx.RxConfig.PllStepHz, rx.TuneGroup, rx.TuneChannel);

		dev.ReadChMem();
		unit.Pump();
		// Only groups 0 and 1 and channels 0 to 2 are printed, so the memory must hold at least
		// that many.
		for ( gr=0; gr<2; gr++) {
			Console.WriteLine( "  group {0:D2} '{1}' '{2}'", gr, dev.ChMem.Groups[ gr].Name, dev.ChMem.Groups[ gr].Descr);
			for ( ch=0; ch<3; ch++)
				Console.WriteLine( "    ch {0:D2}: {1} Hz, flags {2}", ch, dev.ChMem.Groups[ gr].Channels[ ch].Freq, dev.ChMem.Groups[ gr].Channels[ ch].Flags);
		}

		dev.SaveChMemToWDF( path);
		Console.WriteLine( "Saved {0}", path);

		dev.WriteChMemFromWDF( path);
		unit.Pump();
		// Rereads the channel memory after the load, so the value printed below is the one read
		// back.
		dev.ReadChMem();
		unit.Pump();
		Console.WriteLine( "  group 01 '{0}' ch 00 read back after the load: {1} Hz", dev.ChMem.Groups[ 1].Name, dev.ChMem.Groups[ 1].Channels[ 0].Freq);
	}
}
