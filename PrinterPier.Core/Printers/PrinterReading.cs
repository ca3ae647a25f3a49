/*
 * Collects everything gathered in one printer poll: reachability, identity strings, numeric status
 * codes, error flags, meter counts, supplies, trays and alerts. Strings and collections start
 * non-null so readers need no null checks.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
namespace PrinterPier.Core.Printers;
public sealed class PrinterReading {
	public DateTimeOffset AtUtc { get; set; }

	public bool Reachable { get; set; }

	public string? Error { get; set; }

	public bool Refused { get; set; }

	public string SysDescr { get; set; } = "";

	public string SysName { get; set; } = "";

	public string Location { get; set; } = "";

	public string Model { get; set; } = "";

	public string Serial { get; set; } = "";

	public int? PrinterStatus { get; set; }

	public int? DeviceStatus { get; set; }

	public ErrorFlags Errors { get; set; }

	public MeterReading Meter { get; set; } = new MeterReading ( null, null, null, "" );

	public List<SupplyReading> Supplies { get; set; } = new List<SupplyReading>();

	public List<TrayReading> Trays { get; set; } = new List<TrayReading>();

	public List<DeviceAlert> Alerts { get; set; } = new List<DeviceAlert>();

	[JsonIgnore]
	public string StatusText {
		get {
			// When the printer is unreachable, only Refused decides the label and the status codes
			// are ignored.
			if ( !Reachable ) {
				return Refused ? "Access refused" : "Offline";
			}
			// Printer status 3, 4 and 5 map directly to labels. Any other value, including null,
			// gives "Down" when DeviceStatus is 5 and "Online" otherwise, so PrinterStatus 1 with
			// DeviceStatus 5 shows "Down".
			return PrinterStatus switch {
				3 => "Idle",
				4 => "Printing",
				5 => "Warming up",
				_ => DeviceStatus == 5 ? "Down" : "Online"
			};
		}
	}
}
