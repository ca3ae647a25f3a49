namespace PrinterPier.Core.Alerts;

/// <summary>One event PrinterPier can send: its id, how the window lists it, and a sample of it.</summary>
public sealed record AlertEventInfo(string Id, string Name, string Category, string Severity, string Description,
    string SampleTitle, string SampleText);
