/*
 * Holds one alert event: its time, printer, kind, resolved flag, title and text.
 */
using System.Text.Json;

namespace PrinterPier.Core.Engine;
public sealed record EventLine(DateTimeOffset T, Guid PrinterId, string Printer, string Kind, bool Resolved, string Title, string Text);
