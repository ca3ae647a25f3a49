namespace PrinterPier.UI;

/// <summary>Pill wording, kept in one place so the queue, the graph and the detail line agree.</summary>
internal enum PillKind { Ok, Warn, Bad, Info, Muted }
