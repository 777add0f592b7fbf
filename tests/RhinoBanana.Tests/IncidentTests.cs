/*
 * Exercises the plugin's incident and debug-logging features, first through the HTTP endpoints of
 * the shared PluginHost and then directly on IncidentSpoolService instances backed by their own
 * JSON files. The endpoint tests share host-wide state (the logging switch and the production
 * spool), so each one puts that state back or clears it before asserting. The spool tests check
 * ordering, paging, how upload results remove records or keep them but drop them from the pending
 * list, recovery from a damaged file, and appends that run at the same time.
 */
using System.Text.Json;
using RhinoBanana.Services;
using Xunit;

namespace RhinoBanana.Tests;

public class IncidentTests
{
    [Fact]
    public async Task Debug_logging_switches_on_and_writes_web_ui_lines_to_the_command_history()
    {
        const string Line = "{\"context\":\"test\",\"message\":\"hello\",\"metadata\":{\"n\":1}}";
        try
        {
            // The order matters: the log is posted once before the switch is turned on and once
            // after, so the same line must be refused and then written.
            var (_, initial) = await PluginHost.GetJsonAsync("/api/debug/logging");
            var (_, whileOff) = await PluginHost.PostJsonAsync("/api/debug/log", Line);
            var (_, switched) = await PluginHost.PostJsonAsync("/api/debug/logging", "{\"enabled\":true}");
            var (_, written) = await PluginHost.PostJsonAsync("/api/debug/log", Line);
            var (blankStatus, blank) = await PluginHost.PostJsonAsync("/api/debug/log", "{\"message\":\"  \"}");

            Assert.False(initial.GetProperty("data").GetProperty("enabled").GetBoolean());
            Assert.False(whileOff.GetProperty("data").GetProperty("written").GetBoolean());
            Assert.True(switched.GetProperty("data").GetProperty("enabled").GetBoolean());
            Assert.True(written.GetProperty("data").GetProperty("written").GetBoolean());
            // The console line is built from the posted context, message and metadata, so it shows
            // how the JSON fields in Line are laid out.
            Assert.Contains("[RhinoBanana][WebUI][test] - hello | metadata: {\"n\":1}", PluginHost.Console.ToString());
            Assert.Equal(400, blankStatus);
            Assert.Equal("missing_message", blank.GetProperty("error").GetProperty("code").GetString());
        }
        finally
        {
            // Logging is switched off again even when an assertion fails, because the first
            // assertion expects it to start off.
            await PluginHost.PostJsonAsync("/api/debug/logging", "{\"enabled\":false}");
        }
    }

    [Fact]
    public async Task A_failed_save_is_listed_as_pending_and_acknowledged_away()
    {
        _ = PluginHost.Url;
        // The listing pages the oldest 100, so earlier tests' incidents are cleared first.
        IncidentSpool.Production.Acknowledge(IncidentSpool.Production.ReadPending(int.MaxValue).Select(r => r.IncidentId));
        using (new OutputFolder())
        {
            // The file name "nope" makes the save fail, which is what records a "save-files"
            // incident in the production spool.
            await PluginHost.PostJsonAsync("/api/save-files", "{\"files\":[\"nope\"]}");
        }

        var (_, pending) = await PluginHost.GetJsonAsync("/api/incidents/pending");
        var (_, summary) = await PluginHost.GetJsonAsync("/api/incidents/pending?summary=1");
        var incident = pending.GetProperty("data").GetProperty("incidents").EnumerateArray().Single(i => i.GetProperty("feature").GetString() == "save-files");
        var id = incident.GetProperty("incidentId").GetString();
        var (_, acked) = await PluginHost.PostJsonAsync("/api/incidents/ack", JsonSerializer.Serialize(new { incidentIds = new[] { id } }));
        var (_, after) = await PluginHost.GetJsonAsync("/api/incidents/pending");

        // The summary form of the listing must report the same pending count as the full listing.
        Assert.Equal(pending.GetProperty("data").GetProperty("pendingCount").GetInt32(), summary.GetProperty("data").GetProperty("pendingCount").GetInt32());
        Assert.Equal(1, acked.GetProperty("data").GetProperty("removed").GetInt32());
        Assert.DoesNotContain(after.GetProperty("data").GetProperty("incidents").EnumerateArray(), i => i.GetProperty("incidentId").GetString() == id);
    }

    [Fact]
    public void Spool_keeps_order_pages_quarantines_and_survives_a_restart()
    {
        var path = SpoolPath();
        var spool = new IncidentSpoolService(path);
        foreach (var message in new[] { "m1", "m2", "m3" })
        {
            spool.AppendHostIncident("test", "error", message);
        }

        var page = spool.ReadPendingPage(2);
        var ids = spool.ReadPending(3).Select(r => r.IncidentId).ToArray();
        // The first list gives ids[0] and the second ids[1]; the tuple (1, 1) counts one of each.
        var applied = spool.ApplyUploadResults(new[] { ids[0] }, new[] { ids[1] });
        var reopened = new IncidentSpoolService(path);

        Assert.Equal(3, page.PendingCount);
        Assert.Equal(new[] { "m1", "m2" }, page.Records.Select(r => r.Message));
        Assert.Equal((1, 1), applied);
        Assert.Equal(new[] { "m3" }, reopened.ReadPending(10).Select(r => r.Message));
        // The file still holds two records, m3 and the one passed in the second list, although
        // only m3 is pending after the reopen.
        Assert.Equal(2, JsonDocument.Parse(File.ReadAllText(path)).RootElement.GetArrayLength());
        // Passing the same id in the second list again counts nothing, while passing it in the
        // first list removes it and counts one.
        Assert.Equal((0, 0), reopened.ApplyUploadResults(null, new[] { ids[1] }));
        Assert.Equal((1, 0), reopened.ApplyUploadResults(new[] { ids[1] }, null));
    }

    [Fact]
    public void A_damaged_spool_reads_as_empty_and_is_replaced_by_the_next_record()
    {
        var path = SpoolPath();
        // Truncated JSON, so the existing file cannot be parsed.
        File.WriteAllText(path, "[{\"IncidentId\":");
        var spool = new IncidentSpoolService(path);

        Assert.Equal(0, spool.ReadPendingPage(10).PendingCount);
        spool.AppendUpdaterIncident("plugin-update:stage", "warning", "Unable to stage.", "missing");
        var record = Assert.Single(new IncidentSpoolService(path).ReadPending(10));
        // The last argument of AppendUpdaterIncident is read back as the "error" field of the
        // record's metadata.
        Assert.Equal("missing", record.Metadata!.Value.GetProperty("error").GetString());
    }

    [Fact]
    public void Appends_from_many_threads_are_all_kept()
    {
        var path = SpoolPath();
        var spool = new IncidentSpoolService(path);

        // Forty appends run at once on one instance; the count is read through a new instance, so
        // every record must have reached the file.
        Parallel.For(0, 40, i => spool.AppendHostIncident("test", "error", "m" + i));

        Assert.Equal(40, new IncidentSpoolService(path).ReadPendingPage(100).PendingCount);
    }

    /// <summary>
    /// Each spool test gets a new folder under ConfigHome, so no two tests share a spool file.
    /// </summary>
    private static string SpoolPath() => Path.Combine(Directory.CreateDirectory(Path.Combine(PluginHost.ConfigHome, "spool-" + Guid.NewGuid().ToString("N"))).FullName, "incident-spool.json");
}
