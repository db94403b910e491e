/*
 * Runs a Windows console agent that turns local replay files into per-container-type open and
 * break counts and uploads them to a configured HTTP API. Its state (API URL, device id, encrypted
 * token, upload queue and parse-failure backoffs) lives in one JSON file that is loaded at start
 * and rewritten after each change. The commands must run in order: configure sets the URL, pair
 * trades a code for a device token, and run or once then scans the replay folder, hands each new
 * file to an external parser process, queues the shaped result under the file's content hash and
 * posts queued entries with retry backoff.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

internal class Program
{
    static async Task<int> Main(string[] args)
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FortniteChestCounter");
        var path = Path.Combine(folder, "state.json");
        var replayFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FortniteGame", "Saved", "Demos");
        var parser = Path.Combine(AppContext.BaseDirectory, "parser", "ParserPoc.exe");
        if (!OperatingSystem.IsWindows()) { Console.Error.WriteLine("Windows required."); return 2; }
        Directory.CreateDirectory(folder);
        // A file holding the JSON literal null deserializes to null, so the fallback still yields
        // an empty state.
        var state = File.Exists(path) ? JsonSerializer.Deserialize<State>(File.ReadAllText(path)) ?? new() : new();
        // Writes a sibling temp file and moves it over state.json, so the old state is replaced in
        // a single move instead of being truncated in place.
        void Save() { var tmp = path + ".tmp"; File.WriteAllText(tmp, JsonSerializer.Serialize(state)); File.Move(tmp, path, true); }
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        // Reads state.ApiUrl at call time and, when auth is set, decrypts the stored token for the
        // current Windows user on every call, so auth calls need a paired Secret.
        async Task<(int, string)> Send(string route, object body, bool auth)
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, state.ApiUrl + route);
            req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            if (auth)
            {
                var secret = ProtectedData.Unprotect(Convert.FromBase64String(state.Secret!), null, DataProtectionScope.CurrentUser);
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Encoding.UTF8.GetString(secret));
            }
            using var resp = await client.SendAsync(req);
            return ((int)resp.StatusCode, await resp.Content.ReadAsStringAsync());
        }
        var cmd = args.Length < 1 ? "help" : args[0];
        if (cmd == "configure")
        {
            // Accepts https URLs, or http only when the host is loopback; && binds tighter than
            // ||, so the loopback check applies only to the http case.
            if (args.Length != 2 || !Uri.TryCreate(args[1], UriKind.Absolute, out var u) || u.Scheme != "https" && (u.Scheme != "http" || !u.IsLoopback))
            { Console.Error.WriteLine("Usage: ChestCounter.Agent configure https://YOUR-WORKER.workers.dev"); return 2; }
            // The trailing slash is trimmed because routes beginning with a slash are appended
            // directly.
            state.ApiUrl = args[1].TrimEnd('/'); Save(); Console.WriteLine("Configured."); return 0;
        }
        if (cmd == "pair")
        {
            if (args.Length != 2 || state.ApiUrl is null) { Console.Error.WriteLine("Configure API first. Usage: pair ABCD2345"); return 2; }
            var (status, body) = await Send("/v1/agent/pair", new { pairingCode = args[1] }, false);
            if (status != 201) { Console.Error.WriteLine("Pairing rejected: " + body); return 1; }
            var n = JsonNode.Parse(body)!;
            state.DeviceId = n["deviceId"]!.GetValue<string>();
            // The token is stored only as base64 of DPAPI-protected bytes, so the saved state can
            // be decrypted only by the same user.
            state.Secret = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(n["deviceToken"]!.GetValue<string>()), null, DataProtectionScope.CurrentUser));
            Save(); Console.WriteLine("Device paired."); return 0;
        }
        if (cmd == "status")
        {
            Console.WriteLine($"API: {state.ApiUrl}; Paired: {state.Secret is not null}; Replay folder: {replayFolder}");
            Console.WriteLine($"Queued: {state.Queue.Count(x => !x.Synced)}; Synced: {state.Queue.Count(x => x.Synced)}");
            return 0;
        }
        if (cmd is not ("run" or "once")) { Console.WriteLine("Commands: configure <api-url>, pair <code>, run, once, status"); return 0; }
        if (!File.Exists(parser)) { Console.Error.WriteLine("Missing parser/ParserPoc.exe. Extract the complete Windows ZIP."); return 2; }
        do
        {
            if (Directory.Exists(replayFolder)) foreach (var file in Directory.EnumerateFiles(replayFolder, "*.replay"))
            {
                try
                {
                    var fi = new FileInfo(file);
                    // Files written in the last 45 seconds or smaller than 1024 bytes are skipped
                    // and reconsidered on a later pass.
                    if (DateTime.UtcNow - fi.LastWriteTimeUtc < TimeSpan.FromSeconds(45) || fi.Length < 1024) continue;
                    await using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    // The lowercase hex SHA-256 of the content is the match id, so a renamed copy
                    // of an already queued replay is skipped.
                    var hash = Convert.ToHexString(await SHA256.HashDataAsync(stream)).ToLowerInvariant();
                    // A failure entry blocks the file only until its stored time has passed.
                    if (state.Queue.Any(x => x.Id == hash) || state.Failures.TryGetValue(hash, out var until) && until > DateTime.UtcNow) continue;
                    var start = new ProcessStartInfo(parser) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
                    start.ArgumentList.Add(file);
                    start.Environment["REPLAY_SOURCE_TYPE"] = "client";
                    using var p = Process.Start(start)!;
                    using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(3));
                    // Both pipes are drained concurrently so the parser cannot block on a full
                    // stderr buffer while stdout is awaited.
                    var stdoutTask = p.StandardOutput.ReadToEndAsync(timeout.Token);
                    var stderrTask = p.StandardError.ReadToEndAsync(timeout.Token);
                    // After three minutes the whole process tree is killed; the IOException is
                    // swallowed below and nothing is recorded, so the file is parsed again next
                    // pass.
                    try { await p.WaitForExitAsync(timeout.Token); } catch (OperationCanceledException) { p.Kill(true); throw new IOException("Parser timeout"); }
                    var json = await stdoutTask; _ = await stderrTask;
                    // Exit code 3 skips the file without a failure entry, so it is retried on
                    // every pass, whereas other nonzero codes wait ten minutes.
                    if (p.ExitCode == 3) continue;
                    if (p.ExitCode != 0) { state.Failures[hash] = DateTime.UtcNow.AddMinutes(10); Save(); continue; }
                    var parsed = JsonNode.Parse(json)!;
                    if (parsed["status"]?.GetValue<string>() != "parsed") continue;
                    var byType = new JsonArray();
                    foreach (var wanted in new[] { "Chest", "RareChest", "SpriteChest", "AmmoBox", "FoodBox" })
                    {
                        JsonNode? row = null; foreach (var r in parsed["containerTypeDistribution"]!.AsArray()) if (r?["type"]?.GetValue<string>() == wanted) { row = r; break; }
                        // A missing row or key yields null: opened, broken and unattributed counts
                        // become 0, but the owner and teammate fields become JSON null, so an
                        // absent FoodBox row gives opened 0 and ownerOpened null.
                        int? Value(string key) => row?[key] is { } v ? v.GetValue<int>() : null;
                        byType.Add(new JsonObject { ["type"] = wanted, ["opened"] = Value("openCount") ?? 0, ["broken"] = Value("brokenCount") ?? 0,
                            ["ownerOpened"] = JsonValue.Create(Value("openedByOwnerCount")), ["ownerBroken"] = JsonValue.Create(Value("brokenByOwnerCount")),
                            ["teammatesOpened"] = JsonValue.Create(Value("openedByTeammateCount")), ["teammatesBroken"] = JsonValue.Create(Value("brokenByTeammateCount")),
                            ["unattributedOpened"] = Value("openedWithoutSearcherCount") ?? 0, ["unattributedBroken"] = Value("brokenWithoutSearcherCount") ?? 0 });
                    }
                    var summary = parsed["searcherLabeling"]!;
                    // Values from the parser output are DeepCloned because a JsonNode that already
                    // has a parent cannot be added to another object; startedAt falls back to
                    // recordedAt.
                    var body = new JsonObject { ["schemaVersion"] = 1, ["match"] = new JsonObject {
                        ["matchId"] = hash, ["status"] = "parsed", ["parserVersion"] = "0.2.0", ["replaySource"] = "client",
                        ["replayOwnerFound"] = parsed["replayOwnerFound"]?.DeepClone(), ["startedAt"] = parsed["matchStartedAt"]?.DeepClone() ?? parsed["recordedAt"]?.DeepClone(),
                        ["durationSeconds"] = parsed["lengthInSeconds"]?.DeepClone(), ["playlist"] = parsed["playlist"]?.DeepClone(), ["gameChangelist"] = parsed["changelist"]?.DeepClone(), ["byType"] = byType,
                        ["coverage"] = new JsonObject { ["totalEvents"] = summary["chestCount"]?.DeepClone(), ["attributedEvents"] = summary["labeledCount"]?.DeepClone(), ["unattributedEvents"] = summary["unlabeledCount"]?.DeepClone() },
                        ["warnings"] = new JsonArray("Replay can omit vehicle-destroyed chests.", "Refilled-chest repeated opens and rewards are unverified.", "Unattributed events are not assigned to the owner.") } };
                    // Clearing any failure entry and saving right after queuing means a crash
                    // cannot lead to the same hash being queued twice.
                    state.Queue.Add(new QueueEntry { Id = hash, Payload = body }); state.Failures.Remove(hash); Save(); Console.WriteLine("Parsed replay " + hash[..12]);
                }
                catch (IOException) { }
                catch (Exception ex) { Console.Error.WriteLine("Replay processing: " + ex.Message); }
            }
            else Console.WriteLine("Replay folder not found: " + replayFolder);
            // Upload runs only after configure and pair, and only for unsynced entries whose
            // NextAttempt has passed.
            if (state.Secret is not null && state.ApiUrl is not null)
                foreach (var row in state.Queue.Where(x => !x.Synced && x.NextAttempt <= DateTime.UtcNow))
                {
                    try
                    {
                        var (status, body) = await Send("/v1/agent/matches", row.Payload, true);
                        if (status is 200 or 201) { row.Synced = true; Console.WriteLine("Synced " + row.Id[..12]); }
                        else { Console.Error.WriteLine($"Sync HTTP {status}: {body}"); row.Attempts++; row.NextAttempt = DateTime.UtcNow.AddSeconds(status is 400 or 401 or 409 ? 86400 : Math.Min(3600, 15 * Math.Pow(2, Math.Min(row.Attempts, 8))) + Random.Shared.Next(15)); }
                    }
                    catch (HttpRequestException) { row.Attempts++; row.NextAttempt = DateTime.UtcNow.AddMinutes(2); }
                    catch (TaskCanceledException) { row.Attempts++; row.NextAttempt = DateTime.UtcNow.AddMinutes(2); }
                    // Saving after each entry keeps the attempts and sync flags already recorded
                    // if a later upload or the process fails.
                    Save();
                }
            // once makes a single scan and upload pass; run repeats it every 15 seconds until the
            // process is stopped.
            if (cmd == "once") break;
            await Task.Delay(TimeSpan.FromSeconds(15));
        } while (true);
        return 0;
    }
}
