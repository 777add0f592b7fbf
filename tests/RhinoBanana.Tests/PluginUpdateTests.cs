/*
 * Tests plug-in update and uninstall scheduling, storage-usage counting and the network check
 * through the web API. They also call static helpers of PluginUpdateCoordinator,
 * PluginInstallLocator and PluginUninstallCoordinator with paths and readers of their own. The
 * HTTP tests share the Updater folder under AppData, where a waiting update request and a finished
 * result are plain JSON files. Tests write those files to set up a state and delete them in
 * finally blocks so the next test starts with none. The helper tests use fresh folders under
 * ConfigHome instead.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using RhinoBanana.Services;
using RhinoBanana.Services.Updater;
using Xunit;

namespace RhinoBanana.Tests;

public class PluginUpdateTests
{
    /// <summary>
    /// Creating the folder on every read keeps the request and result paths writable in any test
    /// order.
    /// </summary>
    private static string Updater => Directory.CreateDirectory(Path.Combine(PluginHost.AppData, "Updater")).FullName;

    private static string RequestPath => Path.Combine(Updater, "update-request.json");

    private static string ResultPath => Path.Combine(Updater, "update-result.json");

    [Fact]
    public async Task Update_fails_at_staging_as_a_missing_binary_unless_a_request_is_already_waiting()
    {
        _ = PluginHost.Url;
        // No request may be waiting, so the manual update has to stage the updater and fails
        // there.
        File.Delete(RequestPath);
        var (status, body) = await PluginHost.PostJsonAsync("/api/plugin/update", "{\"trigger\":\"manual\"}");
        // "nightly" is not a known trigger and is refused with 400 before any scheduling.
        var (nightly, refused) = await PluginHost.PostJsonAsync("/api/plugin/update", "{\"trigger\":\"nightly\"}");
        File.WriteAllText(RequestPath, "{\"Action\":\"install_and_cleanup\",\"Trigger\":\"manual\"}");
        try
        {
            // With a request already waiting, even an empty body reports scheduled without staging
            // the updater.
            var (_, scheduled) = await PluginHost.PostJsonAsync("/api/plugin/update", "");
            Assert.True(scheduled.GetProperty("data").GetProperty("scheduled").GetBoolean());
        }
        finally
        {
            File.Delete(RequestPath);
        }

        Assert.Equal(500, status);
        Assert.Equal("plugin_update_schedule_failed", body.GetProperty("error").GetProperty("code").GetString());
        Assert.StartsWith("Bundled updater not found.", body.GetProperty("error").GetProperty("message").GetString());
        // The pending spool can hold incidents from earlier calls, so the last one for this
        // feature is the one just written.
        var incident = IncidentSpool.Production.ReadPending(int.MaxValue).Last(r => r.Feature == "plugin-update:schedule");
        Assert.Equal("missing-binary", incident.Metadata!.Value.GetProperty("failureCategory").GetString());
        Assert.Equal(400, nightly);
        Assert.Equal("invalid_update_trigger", refused.GetProperty("error").GetProperty("code").GetString());
    }

    [Fact]
    public async Task Update_result_found_at_load_is_reported_once()
    {
        _ = PluginHost.Url;
        File.WriteAllText(ResultPath, "{\"success\":true,\"installedVersion\":\"9.9.9\"}");
        // The result file is read at load and deleted, so the first GET reports it and the second
        // reports none.
        PluginUpdateCoordinator.ConsumeUpdateResultOnLoad();

        var (_, first) = await PluginHost.GetJsonAsync("/api/plugin/update-result");
        var (_, second) = await PluginHost.GetJsonAsync("/api/plugin/update-result");

        Assert.False(File.Exists(ResultPath));
        var result = first.GetProperty("data").GetProperty("result");
        Assert.True(result.GetProperty("success").GetBoolean());
        Assert.Equal("9.9.9", result.GetProperty("installedVersion").GetString());
        Assert.False(second.GetProperty("data").GetProperty("hasResult").GetBoolean());
    }

    [Fact]
    public async Task Turning_automatic_updates_off_cancels_only_an_automatic_request()
    {
        _ = PluginHost.Url;
        try
        {
            foreach (var (trigger, kept) in new[] { ("automatic", false), ("manual", true) })
            {
                // An automatic request is deleted when automatic updates are turned off; a manual
                // one is kept.
                File.WriteAllText(RequestPath, $"{{\"Action\":\"install_and_cleanup\",\"Trigger\":\"{trigger}\"}}");
                var (status, body) = await PluginHost.PostJsonAsync("/api/plugin/update-settings", "{\"automaticUpdatesEnabled\":false}");
                Assert.Equal(200, status);
                Assert.False(body.GetProperty("data").GetProperty("automaticUpdatesEnabled").GetBoolean());
                Assert.Equal(kept, File.Exists(RequestPath));
            }

            var (_, read) = await PluginHost.GetJsonAsync("/api/plugin/update-settings");
            Assert.False(read.GetProperty("data").GetProperty("automaticUpdatesEnabled").GetBoolean());
            // A PascalCase property name is refused with 400, so the body is matched with exact
            // casing.
            var (wrongCase, _) = await PluginHost.PostJsonAsync("/api/plugin/update-settings", "{\"AutomaticUpdatesEnabled\":true}");
            Assert.Equal(400, wrongCase);
        }
        finally
        {
            // Automatic updates are turned back on so later tests see the default.
            await PluginHost.PostJsonAsync("/api/plugin/update-settings", "{\"automaticUpdatesEnabled\":true}");
            File.Delete(RequestPath);
        }
    }

    [Fact]
    public async Task Storage_usage_counts_a_cached_prompt_image_and_assets_in_their_categories()
    {
        var id = Guid.NewGuid().ToString("N");
        var model = Path.Combine(PluginHost.AppData, "Assets", "models", id + ".glb");
        var texture = Path.Combine(PluginHost.AppData, "Assets", "libraries", "textures", id + ".jpg");
        // Counts are compared with this snapshot, so files left by other tests do not matter.
        var before = await StorageCategoriesAsync();

        // 70 raw bytes are cached; the response path is relative to AppData.
        var (_, cached) = await PluginHost.PostJsonAsync("/api/prompt-image/cache", JsonSerializer.Serialize(new { action = "write", id, mimeType = "image/png", dataBase64 = Convert.ToBase64String(new byte[70]) }));
        var image = Path.Combine(PluginHost.AppData, cached.GetProperty("data").GetProperty("path").GetString()!);
        Directory.CreateDirectory(Path.GetDirectoryName(model)!);
        Directory.CreateDirectory(Path.GetDirectoryName(texture)!);
        File.WriteAllBytes(model, new byte[1000]);
        File.WriteAllBytes(texture, new byte[300]);
        try
        {
            var after = await StorageCategoriesAsync();
            // The cached image adds 70 bytes to promptImages, the .glb model 1000 to assets3d and
            // the .jpg texture 300 to textures2d.
            Assert.Equal(70, after["promptImages"] - before["promptImages"]);
            Assert.Equal(1000, after["assets3d"] - before["assets3d"]);
            Assert.Equal(300, after["textures2d"] - before["textures2d"]);
        }
        finally
        {
            File.Delete(image);
            File.Delete(model);
            File.Delete(texture);
        }
    }

    [Fact]
    public async Task Uninstall_reports_an_unidentified_install_and_refuses_to_schedule_it()
    {
        // The test assembly's location is not a recognized install, so the kind is unknown,
        // uninstall is unsupported and scheduling answers 409.
        var (_, info) = await PluginHost.GetJsonAsync("/api/plugin/uninstall");
        var (status, refused) = await PluginHost.PostJsonAsync("/api/plugin/uninstall", "");

        Assert.Equal("unknown", info.GetProperty("data").GetProperty("installKind").GetString());
        Assert.False(info.GetProperty("data").GetProperty("supported").GetBoolean());
        Assert.Equal(409, status);
        Assert.Equal("plugin_uninstall_schedule_failed", refused.GetProperty("error").GetProperty("code").GetString());
    }

    [Fact]
    public void An_assembly_under_a_package_folder_is_a_yak_install_for_every_packaged_rhino()
    {
        var appData = Path.Combine(PluginHost.ConfigHome, "yak-" + Guid.NewGuid().ToString("N"));
        var packages = Path.Combine(appData, "McNeel", "Rhinoceros", "packages");
        // The assembly sits in a packages/8.0 versioned folder, and a second RhinoBanana folder
        // exists under 7.0.
        var assembly = Path.Combine(Directory.CreateDirectory(Path.Combine(packages, "8.0", "RhinoBanana", "1.0.0")).FullName, "RhinoBanana.dll");
        Directory.CreateDirectory(Path.Combine(packages, "7.0", "RhinoBanana"));

        var yak = PluginInstallLocator.Inspect(assembly, appData);
        var elsewhere = PluginInstallLocator.Inspect(Path.Combine(appData, "RhinoBanana.dll"), appData);

        Assert.Equal(PluginInstallKind.Yak, yak.InstallKind);
        // Both version folders that hold RhinoBanana are targets, listed 8 then 7.
        Assert.Equal(new[] { 8, 7 }, yak.TargetRhinoVersions);
        Assert.Equal(PluginInstallKind.Unknown, elsewhere.InstallKind);
        Assert.Empty(elsewhere.TargetRhinoVersions);
    }

    [Fact]
    public void A_shutdown_that_claims_an_old_uninstall_request_keeps_a_second_shutdown_from_launching_it_again()
    {
        var appData = Path.Combine(PluginHost.ConfigHome, "claim-" + Guid.NewGuid().ToString("N"));
        var assembly = Path.Combine(Directory.CreateDirectory(Path.Combine(appData, "McNeel", "Rhinoceros", "packages", "8.0", "RhinoBanana", "1.0.0")).FullName, "RhinoBanana.dll");
        var launches = 0;
        PluginUninstallCoordinator? second = null;
        // Each coordinator gets fresh options over the same app data, assembly and launch counter,
        // so both see one request.
        PluginUninstallCoordinatorOptions Options() => new()
        {
            ApplicationDataRoot = appData,
            TemporaryRoot = Path.Combine(appData, "tmp"),
            AssemblyPath = assembly,
            StageUpdater = workspace =>
            {
                // An empty file at the staged path stands for the updater binary, so nothing real
                // is needed.
                var binary = UpdaterBinaryStager.GetStagedUpdaterBinaryPath(workspace);
                Directory.CreateDirectory(Path.GetDirectoryName(binary)!);
                File.WriteAllText(binary, "");
                return binary;
            },
            CreateVisibleLaunch = (_, binary, _) => new System.Diagnostics.ProcessStartInfo(binary),
            StartProcess = _ =>
            {
                // The second Rhino shuts down while the first is still launching the worker.
                if (++launches == 1)
                    second!.LaunchPendingUninstallOnShutdown();
                return true;
            },
        };
        var first = new PluginUninstallCoordinator(Options());
        second = new PluginUninstallCoordinator(Options());
        Assert.True(first.Schedule().Scheduled);
        // The request id file is backdated five minutes before the first shutdown launches it.
        File.SetLastWriteTimeUtc(Path.Combine(appData, "RhinoBanana", "Updater", "uninstall-request.id"), DateTime.UtcNow.AddMinutes(-5));

        Assert.True(first.LaunchPendingUninstallOnShutdown());

        // Only one launch happens, so the second shutdown did not start the request the first had
        // claimed.
        Assert.Equal(1, launches);
    }

    [Fact]
    public async Task Network_check_probes_the_configured_storage_host_and_reports_a_closed_port()
    {
        // A free port is taken and released so nothing listens on it.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var closedPort = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        // The storage replacement answers the probe, which carries no credentials, with 401.
        using var storage = new LocalStorage(new());
        var (_, reachable) = await PluginHost.GetJsonAsync("/api/network-connectivity");
        // Pointing storage at the closed port gives a refused connection; disposing LocalStorage
        // restores the earlier URL.
        Environment.SetEnvironmentVariable("RHINOBANANA_STORAGE_URL", $"http://127.0.0.1:{closedPort}/");
        var (_, refused) = await PluginHost.GetJsonAsync("/api/network-connectivity");

        var ok = Assert.Single(reachable.GetProperty("data").GetProperty("checks").EnumerateArray());
        // The reported host is the storage URL's authority, host and port.
        Assert.Equal(new Uri(storage.Url).Authority, ok.GetProperty("host").GetString());
        Assert.True(ok.GetProperty("ok").GetBoolean());
        Assert.Equal(401, ok.GetProperty("statusCode").GetInt32());
        var failed = Assert.Single(refused.GetProperty("data").GetProperty("checks").EnumerateArray());
        Assert.False(failed.GetProperty("ok").GetBoolean());
        Assert.Equal("ConnectionRefused", failed.GetProperty("socketErrorCode").GetString());
    }

    [Fact]
    public void Test_update_command_verifies_the_loaded_version_and_refuses_a_malformed_one()
    {
        // Build metadata after '+' is cut off, so "1.2.3+abc" would be verified as "1.2.3".
        var loaded = typeof(RhinoBananaPlugIn).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion.Split('+')[0];
        PluginHost.RunCommand("RhinoBananaTestUpdate", "Verify", loaded);
        // Output before this offset belongs to the first command, the rest to the refused "v1.2".
        var start = PluginHost.Console.ToString().Length;
        PluginHost.RunCommand("RhinoBananaTestUpdate", "Verify", "v1.2");

        var output = PluginHost.Console.ToString();
        Assert.Contains($"PASS: this Rhino process loaded {loaded}.", output[..start]);
        Assert.Contains("Enter an exact version without build metadata, a path, or a URL.", output[start..]);
    }

    [Theory]
    [InlineData("{\"Success\":false,\"Message\":\"m\"}", "m")]
    [InlineData("{\"success\":false,\"message\":\"m\",\"error\":\"e\"}", "e")]
    [InlineData("{\"Success\":", null)]
    public void A_failed_or_unreadable_result_file_is_consumed_once(string json, string? error)
    {
        _ = PluginHost.Url;
        // Drains any notification left by an earlier test.
        PluginUpdateCoordinator.ConsumePendingUpdateNotification();
        File.WriteAllText(ResultPath, json);

        PluginUpdateCoordinator.ConsumeUpdateResultOnLoad();
        var notification = PluginUpdateCoordinator.ConsumePendingUpdateNotification();

        Assert.False(File.Exists(ResultPath));
        Assert.Equal(error, notification?.Error);
        // A readable failed result gives Success false, with error taking precedence over message;
        // an unreadable file gives no notification but is still deleted.
        Assert.Equal(error is null ? null : false, notification?.Success);
    }

    [Theory]
    [InlineData("{\"Action\":\"install_and_cleanup\",\"Trigger\":\"manual\"}", true, false)]
    [InlineData("{\"action\":\" INSTALL_AND_CLEANUP \",\"trigger\":\" Automatic \"}", true, true)]
    [InlineData("{\"Action\":\"install_version_and_cleanup\",\"Trigger\":\"automatic\"}", true, false)]
    [InlineData("{\"Action\":\"cleanup_only\",\"Trigger\":\"automatic\"}", false, false)]
    [InlineData("{\"Action\":", false, false)]
    public void Request_file_counts_as_a_waiting_install_and_as_cancellable(string json, bool install, bool automatic)
    {
        var path = Path.Combine(Directory.CreateDirectory(Path.Combine(PluginHost.ConfigHome, "request-" + Guid.NewGuid().ToString("N"))).FullName, "update-request.json");
        File.WriteAllText(path, json);

        // install_and_cleanup and install_version_and_cleanup count as waiting installs, matched
        // after trimming and without case; cleanup_only and truncated JSON do not.
        Assert.Equal(install, PluginUpdateCoordinator.HasExistingInstallRequestAtPath(path));
        // Only the plain install action with an automatic trigger counts as automatic; an
        // automatic version install does not.
        Assert.Equal(automatic, PluginUpdateCoordinator.IsAutomaticInstallRequest(json));
    }

    [Theory]
    [InlineData(true, true, null, false, "install_and_cleanup automatic ")]
    [InlineData(true, false, null, false, "Automatic plugin updates are disabled.")]
    [InlineData(true, null, null, false, "Automatic plugin update settings are unavailable.")]
    [InlineData(false, null, "1.2.3", false, "install_version_and_cleanup manual 1.2.3")]
    [InlineData(false, null, "1.2.3", true, "Close all other Rhino instances before testing an update. Keep them closed until the updater finishes.")]
    [InlineData(false, null, "1.2.3", null, "Unable to confirm a single Rhino session. The test update was not started.")]
    [InlineData(true, true, "1.2.3", false, "A manual update with an exact published version (without build metadata) is required.")]
    public void Scheduling_writes_the_request_only_when_its_gates_pass(bool automatic, bool? enabled, string? version, bool? otherRhino, string expected)
    {
        var path = Path.Combine(PluginHost.ConfigHome, "request-" + Guid.NewGuid().ToString("N"), "Updater", "update-request.json");

        // The enabled and other-Rhino readers return null for "unknown", which gives its own error
        // rather than a pass.
        var result = PluginUpdateCoordinator.SchedulePreparedUpdateAtPath(
            path,
            automatic ? PluginUpdateCoordinator.UpdateTrigger.Automatic : PluginUpdateCoordinator.UpdateTrigger.Manual,
            8,
            () => enabled,
            targetVersion: version,
            otherRhinoProcessesReader: () => otherRhino);

        var outcome = result.Error;
        if (result.Success)
        {
            var request = JsonDocument.Parse(File.ReadAllText(path)).RootElement;
            // A request without TargetVersion interpolates null as empty, hence the trailing space
            // in the automatic case.
            outcome = $"{request.GetProperty("Action")} {request.GetProperty("Trigger")} {(request.TryGetProperty("TargetVersion", out var target) ? target.GetString() : null)}";
        }

        Assert.Equal(expected, outcome);
        // The request file, including its missing parent folders, is written exactly when
        // scheduling succeeds.
        Assert.Equal(result.Success, File.Exists(path));
    }

    [Fact]
    public void Staging_errors_other_than_a_missing_updater_are_staging_failures()
    {
        // Any staging message other than a missing updater is classified staging-failed.
        Assert.Equal("staging-failed", PluginUpdateCoordinator.ClassifyUpdaterStageFailure("Access to the path '/x' is denied."));
    }

    private static async Task<Dictionary<string, long>> StorageCategoriesAsync()
    {
        var (_, body) = await PluginHost.GetJsonAsync("/api/plugin/storage-usage");
        // Each category's key maps to its byte count, so tests can subtract two snapshots.
        return body.GetProperty("data").GetProperty("categories").EnumerateArray()
            .ToDictionary(c => c.GetProperty("key").GetString()!, c => c.GetProperty("bytes").GetInt64());
    }
}
