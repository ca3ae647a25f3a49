/*
 * Routes each already-authorized command name to the engine, the report mailer or the local
 * notification service, and returns the payload for the reply, or null when the command has no
 * result. Arg turns the optional JSON arguments into the command's record type. Every refusal is
 * thrown as a ControlException, which HandleLineAsync turns into an error reply. Settings changes
 * go through the engine's UpdateSettings callback, and the first warning it reports is thrown as
 * the error. The plan from the license gate decides which paid commands and destination kinds are
 * refused.
 */
using System.Text.Json;
using PrinterPier.Core.Alerts;
using PrinterPier.Core.Config;
using PrinterPier.Core.ReportMail;
using TelteFen.NotificationCentral.Client;
using TelteFen.NotificationCentral.Local;

namespace PrinterPier.Core.Control;

public sealed partial class ControlServer
{
    /// <summary>
    /// Turns the command's arguments into T. A missing element, JSON null, an array or any other
    /// non-object is refused with one message. A field of the wrong type throws JsonException,
    /// which HandleLineAsync reports as missing or wrong fields.
    /// </summary>
    private static T Arg<T>(JsonElement? args) where T : class
    {
        if (args is not { ValueKind: JsonValueKind.Object } a)
        {
            throw new ControlException("The request has no arguments.");
        }
        // The element is deserialized again from its raw text so that the shared
        // ControlJson.Options apply to it.
        return JsonSerializer.Deserialize<T>(a.GetRawText(), ControlJson.Options)
               ?? throw new ControlException("The request has no arguments.");
    }

    /// <summary>Runs an already-authorized command; returns the response payload (null for void).</summary>
    private async Task<object?> DispatchAsync(string op, JsonElement? args, CancellationToken ct)
    {
        // The plan is read once, so every check within one command sees the same limits.
        var plan = _gate.Plan;
        switch (op)
        {
            case "ping":
                return new { version = typeof(ControlServer).Assembly.GetName().Version?.ToString(3), plan = plan.Name };

            case "plan.get":
                return plan;

            case "settings.get":
                return _engine.Settings;

            case "printer.add":
            {
                var p = Arg<PrinterConfig>(args);
                // The id and the date of addition are always assigned here, so any values the
                // client sent for them are overwritten.
                p.Id = Guid.NewGuid();
                p.AddedUtc = DateTime.UtcNow;
                // The callback's 0 only fills the generic result of UpdateSettings. Only the first
                // warning is raised as the error.
                _engine.UpdateSettings(s => { s.Printers.Add(p); return 0; }, out var warnings);
                if (warnings.Count > 0)
                {
                    throw new ControlException(warnings[0]);
                }
                // The new id goes back in the reply.
                return new IdArg(p.Id);
            }

            case "printer.update":
            {
                var p = Arg<PrinterConfig>(args);
                _engine.UpdateSettings(s =>
                {
                    // Printers are matched by Id. An unknown id is thrown as a ControlException
                    // from inside the update callback.
                    var i = s.Printers.FindIndex(x => x.Id == p.Id);
                    if (i < 0) { throw new ControlException("That printer no longer exists."); }
                    // keep the original date of addition
                    p.AddedUtc = s.Printers[i].AddedUtc;
                    // The whole record is replaced, so a field the client leaves out takes the
                    // default from deserialization instead of keeping its old value.
                    s.Printers[i] = p;
                    return 0;
                }, out var warnings);
                if (warnings.Count > 0)
                {
                    throw new ControlException(warnings[0]);
                }
                return null;
            }

            case "printer.remove":
            {
                var id = Arg<IdArg>(args).Id;
                // Removing an id that is not listed changes nothing and still succeeds. Any
                // warnings are ignored here.
                _engine.UpdateSettings(s => { s.Printers.RemoveAll(x => x.Id == id); return 0; }, out _);
                return null;
            }

            case "printer.pollnow":
                // The reply is sent only after the polling round has finished.
                await _engine.RoundAsync(true, ct).ConfigureAwait(false);
                return null;

            case "discover.start":
            {
                var d = Arg<DiscoverRequest>(args);
                if (d.AddFound)
                {
                    var max = plan.MaxPrinters;
                    // The limit only matters when the printers found are to be added, and a null
                    // MaxPrinters skips the check. With a limit of 5, a list of 5 is refused,
                    // while a list of 4 lets the scan start however many printers it then finds.
                    if (max is int mx && _engine.Settings.Printers.Count >= mx)
                    {
                        throw new ControlException($"Your plan watches {mx} printers and the list already has {_engine.Settings.Printers.Count}. Scan without adding, or upgrade at {UpgradeAddress}.");
                    }
                }
                // The scan runs in the background; the window asks discover.found for the result.
                _ = Task.Run(() => _engine.DiscoverAsync(d.Text, d.AddFound, CancellationToken.None));
                // Returns at once. The scan is not tied to ct, so it outlives both the request and
                // the connection.
                return null;
            }

            case "discover.found":
                return _engine.LastFound;

            case "report.run":
            {
                var rr = Arg<ReportRequest>(args);
                // Year must be in 2000..2100 and month in 1..12, both inclusive. For example, 2024
                // with month 13 is refused before the plan is checked.
                if (rr.Year is < 2000 or > 2100 || rr.Month is < 1 or > 12)
                {
                    throw new ControlException("Choose a month between 2000 and 2100.");
                }
                if (!plan.MonthlyReport)
                {
                    throw new ControlException($"The monthly meter report is part of the paid plans (and the 7-day trial): upgrade at {UpgradeAddress}.");
                }
                // GenerateReport returns null when the month has no readings, which becomes the
                // error. Otherwise it yields the report and the paths of the PDF and Excel files.
                var (r, pdfPath, excelPath) = _engine.GenerateReport(rr.Year, rr.Month, rr.ToDate, DateTimeOffset.UtcNow)
                             ?? throw new ControlException("There are no meter readings for that month yet. PrinterPier needs a snapshot of the first of the month: it takes one every month while the service runs.");
                // The reply carries the PDF's folder, both file paths, and the row count and page
                // totals from the report.
                return new ReportResult(r.MonthName, Path.GetDirectoryName(pdfPath)!, pdfPath, excelPath, r.Rows.Count, r.TotalPages, r.BlackPages, r.ColorPages, r.HasSplit, r.UnsplitPages);
            }

            case "reportmail.get":
                return await _engine.Mailer.GetInfoAsync(ct).ConfigureAwait(false);

            case "reportmail.set":
            {
                var m = Arg<ReportMailSet>(args);
                if (!plan.MonthlyReport)
                {
                    throw new ControlException($"The monthly meter report is part of the paid plans (and the 7-day trial): upgrade at {UpgradeAddress}.");
                }
                // A chosen destination is checked against the live list only in own-SMTP mode. The
                // kind is compared ignoring case.
                if (m.Mode == ReportMailMode.OwnSmtp && m.DestinationId is Guid chosen)
                {
                    // The chosen destination must exist and be an email (SMTP) one.
                    var destinations = await _notifications.ListDestinationsAsync(cancellationToken: ct).ConfigureAwait(false);
                    if (destinations.FirstOrDefault(d => d.Id == chosen && string.Equals(d.Kind, "Smtp", StringComparison.OrdinalIgnoreCase)) is null)
                    {
                        throw new ControlException("That Email (SMTP) destination does not exist. Add one on the Notifications tab first.");
                    }
                }
                // The destination id is kept only in own-SMTP mode and cleared in every other
                // mode, so switching modes drops it.
                _engine.UpdateSettings(s => { s.ReportMail = new ReportMailSettings { Mode = m.Mode, DestinationId = m.Mode == ReportMailMode.OwnSmtp ? m.DestinationId : null }; return 0; }, out var warnings);
                if (warnings.Count > 0)
                {
                    throw new ControlException(warnings[0]);
                }
                // The reply is the mailer's info read again after the save.
                return await _engine.Mailer.GetInfoAsync(ct).ConfigureAwait(false);
            }

            case "reportmail.test":
            {
                var t = Arg<ReportMailTestRequest>(args);
                return await _engine.Mailer.TestAsync(t.DestinationId, ct, t.Hosted).ConfigureAwait(false);
            }

            case "reportmail.recipients":
                return await _engine.Mailer.ListRecipientsAsync(ct).ConfigureAwait(false);

            // The recipient commands pass straight to the mailer, and each reply is whatever it
            // returns.
            case "reportmail.recipient.add":
                return await _engine.Mailer.AddRecipientAsync(Arg<SolmevioAddress>(args).Address, ct).ConfigureAwait(false);

            case "reportmail.recipient.remove":
                return await _engine.Mailer.RemoveRecipientAsync(Arg<IdArg>(args).Id, ct).ConfigureAwait(false);

            case "reportmail.recipient.resend":
                return await _engine.Mailer.ResendRecipientAsync(Arg<IdArg>(args).Id, ct).ConfigureAwait(false);

            case "report.mail":
            {
                var s = Arg<ReportMailSendRequest>(args);
                // Uses the same year and month bounds as report.run.
                if (s.Year is < 2000 or > 2100 || s.Month is < 1 or > 12)
                {
                    throw new ControlException("Choose a month between 2000 and 2100.");
                }
                return await _engine.Mailer.SendNowAsync(s.Year, s.Month, ct).ConfigureAwait(false);
            }

            // The events catalogue is a constant.
            case "notif.events":
                return AlertCatalog.Events;

            case "notif.list":
                return await _notifications.ListDestinationsAsync(cancellationToken: ct).ConfigureAwait(false);

            case "notif.create":
            {
                // Without chat alerts, only Smtp destinations may be created; the kind is compared
                // ignoring case.
                var r = Arg<CreateDestinationRequest>(args);
                // The settings window hides the paid kinds on the free plan; this holds for any client.
                if (!plan.ChatAlerts && !string.Equals(r.Kind, "Smtp", StringComparison.OrdinalIgnoreCase))
                {
                    throw new ControlException($"The free edition sends alerts by email. Teams, Slack and the other destinations are part of the paid plans (and the 7-day trial): upgrade at {UpgradeAddress}.");
                }
                // Destinations created here are delivered locally.
                return await _notifications.CreateDestinationAsync(r with { Tenant = "local" }, ct).ConfigureAwait(false);
            }

            case "notif.update":
            {
                // Without chat alerts, only an update that sets Enabled to true on an existing
                // non-Smtp destination is refused. Other edits to such a destination go through,
                // as does any edit when the lookup returns null.
                var u = Arg<NotificationUpdate>(args);
                // Re-enabling a paid destination on the free plan is refused as well.
                if (!plan.ChatAlerts)
                {
                    var current = await _notifications.GetDestinationAsync(u.Id, null, ct).ConfigureAwait(false);
                    if (current is not null
                        && !string.Equals(current.Kind, "Smtp", StringComparison.OrdinalIgnoreCase)
                        && u.Request.Enabled == true)
                    {
                        throw new ControlException($"The free edition sends alerts by email. Teams, Slack and the other destinations are part of the paid plans (and the 7-day trial): upgrade at {UpgradeAddress}.");
                    }
                }
                return await _notifications.UpdateDestinationAsync(u.Id, null, u.Request, ct).ConfigureAwait(false);
            }

            case "notif.delete":
                return await _notifications.DeleteDestinationAsync(Arg<IdArg>(args).Id, cancellationToken: ct).ConfigureAwait(false);

            case "notif.test":
                return await _notifications.TestDestinationAsync(Arg<IdArg>(args).Id, cancellationToken: ct).ConfigureAwait(false);

            case "notif.deliveries":
                // The delivery history is capped at 50 entries.
                return await _notifications.ListDeliveriesAsync(Arg<IdArg>(args).Id, take: 50, cancellationToken: ct).ConfigureAwait(false);

            case "notif.quiet.get":
                return await _notifications.LoadQuietHoursAsync(ct).ConfigureAwait(false);

            case "notif.quiet.set":
            {
                // Validated before it is saved.
                var q = Arg<QuietHoursSetting>(args);
                // TryValidate supplies the message that becomes the error, and nothing is saved
                // when it fails.
                if (!q.TryValidate(out var qError))
                {
                    throw new ControlException(qError!);
                }
                await _notifications.SaveQuietHoursAsync(q, ct).ConfigureAwait(false);
                return null;
            }

            case "notif.smtp.get":
                return await _notifications.GetSmtpSettingsAsync(Arg<IdArg>(args).Id, ct).ConfigureAwait(false);

            // The Notifications tab's per-event "Test" button: a sample occurrence of one
            // catalogue event, published like a real one.
            case "notif.sample":
            {
                // Unknown event ids are refused. A known event is handed to TryPublish, and its
                // outcome is not reported back.
                var id = Arg<NotificationTestSample>(args).EventId;
                var alert = AlertCatalog.Events.FirstOrDefault(e => e.Id == id)
                    ?? throw new ControlException("Unknown event.");
                _notifications.TryPublish(AlertCatalog.ToEvent(alert));
                return null;
            }

            case "events.recent":
                return _engine.Events.Recent();

            case "settings.general":
            {
                var g = Arg<GeneralSettings>(args);
                // GeneralSettings copies its values onto the live settings inside the update
                // callback.
                _engine.UpdateSettings(s => { g.ApplyTo(s); return 0; }, out var warnings);
                if (warnings.Count > 0)
                {
                    throw new ControlException(warnings[0]);
                }
                return null;
            }

            case "profile.list":
            {
                // The secret names are loaded once and shared across all profiles. Each
                // ProfileInfo then says whether the secrets are saved, without carrying them.
                var secrets = SecretNames();
                return _engine.Settings.Profiles.Select(p => new ProfileInfo(p, HasSecret(p, secrets))).ToList();
            }

            case "profile.save":
            {
                SaveProfile(Arg<ProfileSave>(args));
                return null;
            }

            case "profile.delete":
            {
                var name = Arg<ProfileDelete>(args).Name;
                _engine.UpdateSettings(s =>
                {
                    // A profile still named by any printer, compared ignoring case, is refused
                    // inside the callback before anything is removed.
                    if (s.Printers.Any(p => string.Equals(p.ProfileName, name, StringComparison.OrdinalIgnoreCase)))
                    {
                        throw new ControlException($"Printers still use the profile \"{name}\". Move them to another profile first.");
                    }
                    s.Profiles.RemoveAll(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
                    return 0;
                }, out _);
                // Because SaveProfile forbids colons in names, this profile's prefix cannot reach
                // the keys of a profile named, for example, "a:b" when "a" is deleted.
                CredentialStore.RemoveWithPrefix($"snmp:{name}:", _credentialPath);
                return null;
            }

            case "profile.test":
            {
                // Tries a profile against an address without saving anything.
                return await TestProfileAsync(Arg<ProfileTest>(args), ct).ConfigureAwait(false);
            }

            default:
                // Any name not matched above becomes an error reply.
                throw new ControlException("Unknown operation: " + op);
        }
    }
}
