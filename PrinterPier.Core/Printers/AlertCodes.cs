/*
 * Maps numeric alert codes to short English descriptions through one static lookup table,
 * returning null for any code that has no entry. The table covers three separate ranges: 1–38 for
 * general device conditions, 801–813 for paper trays and 1101–1110 for toner, ink and ribbon
 * supplies.
 */
using System.Collections.Generic;
namespace PrinterPier.Core.Printers;
public static class AlertCodes {

	/// <summary>
	/// Name uses TryGetValue, so an unknown code yields null instead of throwing. For example, 808
	/// gives "out of paper", while 39 and 800 give null because the ranges have gaps. Names is
	/// filled before any static member of the class is used, so its position below this method does
	/// not matter.
	/// </summary>
	public static string? Name ( int code ) => Names.TryGetValue ( code, out string? n ) ? n : null;


	/// <summary>
	/// Keys are unique because a duplicate index would just overwrite the earlier entry, and the
	/// table is never modified after initialization.
	/// </summary>
	private static readonly Dictionary<int, string> Names = new() {
		[1] = "other", [2] = "unknown", [3] = "cover open", [4] = "cover closed",
		[5] = "interlock open", [6] = "interlock closed", [7] = "configuration changed",
		[8] = "paper jam", [9] = "part missing", [10] = "part life almost over", [11] = "part life over",
		[12] = "almost empty", [13] = "empty", [14] = "almost full", [15] = "full",
		[16] = "near limit", [17] = "at limit", [18] = "part opened", [19] = "part closed",
		[20] = "turned on", [21] = "turned off", [22] = "offline", [23] = "power saver",
		[24] = "warming up", [25] = "part added", [26] = "part removed", [27] = "resource added",
		[28] = "resource removed", [29] = "recoverable failure", [30] = "unrecoverable failure",
		[31] = "recoverable storage error", [32] = "unrecoverable storage error", [33] = "motor failure",
		[34] = "memory exhausted", [35] = "under temperature", [36] = "over temperature",
		[37] = "timing failure", [38] = "thermistor failure",
		[801] = "paper tray missing", [802] = "paper size changed", [803] = "paper weight changed",
		[804] = "paper type changed", [805] = "paper color changed", [806] = "paper forms changed",
		[807] = "paper low", [808] = "out of paper", [809] = "paper change requested",
		[810] = "manual feed requested", [811] = "tray position failure", [812] = "tray elevation failure",
		[813] = "cannot feed the selected paper size",
		[1101] = "toner empty", [1102] = "ink empty", [1103] = "print ribbon empty",
		[1104] = "toner almost empty", [1105] = "ink almost empty", [1106] = "print ribbon almost empty",
		[1107] = "waste toner container almost full", [1108] = "waste ink container almost full",
		[1109] = "waste toner container full", [1110] = "waste ink container full"
	};
}
