/*
 * Turns a PrinterReading into the multi-line text shown in both Test result boxes. An unreachable
 * printer gets a short explanation and a hint about what to check. A reachable one gets its
 * status, identity lines, supplies, trays, page counters and alerts, with the trailing line break
 * trimmed at the end.
 */
using System.Text;
using PrinterPier.Core.Printers;

namespace PrinterPier.UI
{
    /// <summary>Renders a printer reading as the plain text the Test result boxes show.</summary>
    internal static class ReadingText
    {
        public static string Describe(PrinterReading r)
        {
            var sb = new StringBuilder();
            if (!r.Reachable)
            {
                // Refused means the printer answered but denied access, so the hint below points
                // at SNMPv3 credentials instead of at reachability.
                sb.AppendLine(r.Refused ? "The printer answered but refused access." : "The printer did not answer.");
                if (!string.IsNullOrWhiteSpace(r.Error)) sb.AppendLine(r.Error);
                sb.Append(r.Refused
                    ? "Check the SNMPv3 user name, the authentication and privacy protocols and the passwords in the SNMP profile."
                    : "Check the address, that SNMP is switched on in the printer's own settings, that this computer can reach the printer (firewall, same network) and that the community string in the profile matches.");
                return sb.ToString();
            }

            sb.AppendLine("The printer answered: " + r.StatusText + ".");
            Line(sb, "Model", r.Model);
            Line(sb, "Serial number", r.Serial);
            Line(sb, "Name", r.SysName);
            Line(sb, "Location", r.Location);

            if (r.Supplies.Count > 0)
            {
                sb.AppendLine("Supplies:");
                foreach (var s in r.Supplies)
                    sb.AppendLine("  " + (s.Description.Length > 0 ? s.Description : s.Key) + ": "
                        + (s.Percent is { } p ? p + "%" : s.IsEmpty ? "empty" : "level not reported")
                        + (s.Kind == SupplyKind.Waste && s.Percent is not null ? " full" : ""));
            }
            else sb.AppendLine("Supplies: the printer did not report any.");

            // With no trays the whole section is left out, whereas an empty supply list still gets
            // a line.
            if (r.Trays.Count > 0)
            {
                sb.AppendLine("Paper trays:");
                foreach (var t in r.Trays)
                    sb.AppendLine("  " + t.Name + ": " + t.StateText);
            }

            var meter = r.Meter;
            // There are three cases: no counter at all, a total only, or total, black and color.
            // Source is appended only when it is not empty.
            if (meter.Total is null && meter.Black is null && meter.Color is null)
                sb.AppendLine("Page counters: not available from this printer with the standard method. If the printer manual lists a counter OID, enter it under Advanced.");
            else if (meter.TotalOnly)
                sb.AppendLine("Page counters: total " + Ui.Count(meter.Total) + " (total only, black/color not available)" + (meter.Source.Length > 0 ? " (from " + meter.Source + ")" : ""));
            else
                sb.AppendLine($"Page counters: total {Ui.Count(meter.Total)}, black {Ui.Count(meter.Black)}, color {Ui.Count(meter.Color)}" + (meter.Source.Length > 0 ? " (from " + meter.Source + ")" : ""));

            // The count covers every alert that matters, but only the first three texts are
            // listed; 5 alerts read "5 alert(s)" followed by three texts.
            var alerts = r.Alerts.Where(a => a.Matters).ToList();
            if (alerts.Count > 0)
                sb.AppendLine($"The printer itself reports {alerts.Count} alert(s): " + string.Join("; ", alerts.Take(3).Select(a => a.Text)));

            // Removes the line break left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Skips empty or whitespace-only values, so missing identity fields leave no blank label.
        /// </summary>
        private static void Line(StringBuilder sb, string label, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value)) sb.AppendLine(label + ": " + value);
        }
    }
}
