/*
 * Records one timestamped poll of a printer's reachability, page counts and identity, with
 * identity strings defaulting to empty.
 */
using System;
namespace PrinterPier.Core.Printers;
public sealed record MeterSample(Guid PrinterId, DateTimeOffset AtUtc, bool Reachable, long? Total, long? Black, long? Color, string Name = "", string Serial = "", string Model = "", string Location = "");
