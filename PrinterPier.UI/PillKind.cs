namespace PrinterPier.UI;

/// <summary>The colour kinds a pill, a list cell or a banner can take.</summary>
internal enum PillKind { Ok, Warn, Bad, Info, Muted }
