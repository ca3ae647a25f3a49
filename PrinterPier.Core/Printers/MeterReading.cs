/*
 * Holds optional total, black and color page counts plus their source, and flags readings where
 * only the total is known.
 */
namespace PrinterPier.Core.Printers;
public sealed record MeterReading ( long? Total, long? Black, long? Color, string Source ) {
	public const string TotalOnlyText = "total only, black/color not available";

	/// <summary>
	/// TotalOnly is derived from the three counts, so JsonIgnore keeps it out of serialized output.
	/// </summary>
	[System.Text.Json.Serialization.JsonIgnore]
	public bool TotalOnly => Total.HasValue && !Black.HasValue && !Color.HasValue;
}
