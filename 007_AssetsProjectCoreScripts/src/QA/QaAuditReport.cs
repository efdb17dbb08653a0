/*
 * Builds an offline QA report from a capture folder that must contain both frames.csv and
 * events.jsonl. Rows from frames.csv become frame-time statistics overall, for controlled frames
 * and per scene. Lines from events.jsonl become event counts, merged error and warning entries,
 * and a capped timeline. The result is written first as report.json and then as report.html, which
 * embeds the same JSON, draws routes as SVG paths and lists the timeline.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Assets.Project.Core.Scripts.QA
{
    /// <summary>Command-line safe: reads local evidence without starting Unity.</summary>
    public static class QaAuditReport
    {
        /// <summary>
        /// Drops non-positive, NaN and infinite times and sorts the rest; an empty list yields only
        /// frames = 0.
        /// </summary>
        public static object Statistics(IEnumerable<double> milliseconds)
        {
            var values = milliseconds.Where(x => x > 0 && !double.IsNaN(x) && !double.IsInfinity(x)).OrderBy(x => x).ToArray();
            // Nearest-rank percentile at index ceil(n·p) − 1. With 10 values, p95 gives ceil(9.5)
            // − 1 = 9, the worst frame, and the median gives index 4. It is only called after the
            // empty check.
            double Percentile(double p) => values[Math.Max(0, (int)Math.Ceiling(values.Length * p) - 1)];
            if (values.Length == 0) return new { frames = 0 };
            var totalMilliseconds = values.Sum();
            int frames = values.Length;
            var seconds = totalMilliseconds / 1000.0;
            // For example, 120 frames totalling 2000 ms give 60 FPS.
            var fps = values.Length * 1000 / totalMilliseconds;
            var mean = totalMilliseconds / values.Length;
            double median = Percentile(.5), p95 = Percentile(.95), p99 = Percentile(.99);
            var worstMilliseconds = values[^1];
            // These count frames slower than 30, 20 and 10 FPS, that is, longer than about 33.3,
            // 50 and 100 ms.
            var slowerThan30 = values.Count(x => x > 33.3333);
            var slowerThan20 = values.Count(x => x > 50);
            var slowerThan10 = values.Count(x => x > 100);
            return new
            {
                frames,
                seconds,
                fps,
                meanMs = mean,
                medianMs = median,
                p95Ms = p95,
                p99Ms = p99,
                worstMs = worstMilliseconds,
                over30fps = slowerThan30,
                over20fps = slowerThan20,
                over10fps = slowerThan10,
            };
        }

        public static void Generate(string folder)
        {
            // Keyed by level|message so repeats of one log merge; first and last hold event times
            // t.
            var problems = new Dictionary<string, (string level, string message, string stack, long count, double first, double last)>();
            var frames = new List<double>();
            var controlled = new List<double>();
            var byScene = new Dictionary<int, List<double>>();
            var spikes = new List<object>();
            // malformed counts both bad CSV rows and unparsable JSON lines.
            int malformed = 0, headless = 0, repeated = 0;
            double? firstControl = null;
            double FromControl(double seconds) => seconds - firstControl!.Value;
            foreach (var line in File.ReadLines(Path.Combine(folder, "frames.csv")).Skip(1))
            {
                var fields = line.Split(',');
                // A row needs exactly 14 columns and a duration in column 5 that parses with
                // invariant culture.
                if (fields.Length != 14 || !double.TryParse(fields[5], NumberStyles.Float, CultureInfo.InvariantCulture, out var ms)) { malformed++; continue; }
                // Empty cells in columns 3 and 4 keep the previous row's value, so both act as
                // state carried down the file.
                if (fields[3].Length > 0) repeated = int.Parse(fields[3], CultureInfo.InvariantCulture);
                if (fields[4].Length > 0) headless = int.Parse(fields[4], CultureInfo.InvariantCulture);
                frames.Add(ms);
                // Only rows whose current column 4 value is 17 count as controlled; every valid
                // row still feeds the overall statistics.
                if (headless != 17) continue;
                // The column 2 time of the first controlled row becomes firstControl and is never
                // replaced.
                var seconds = firstControl ??= double.Parse(fields[2], CultureInfo.InvariantCulture);
                controlled.Add(ms);
                if (!byScene.TryGetValue(repeated, out var scene)) byScene[repeated] = scene = new();
                scene.Add(ms);
                // Frames over 50 ms are listed as spikes, up to 10000.
                if (ms > 50 && spikes.Count < 10000) spikes.Add(new { time = fields[2], scene = repeated, ms });
            }
            void AddProblem(JObject entry)
            {
                var data = entry["data"];
                var level = (string)data?["level"];
                // Missing levels and plain Log messages are not treated as problems.
                if (level == null || level == "Log") return;
                var message = (string)data["message"] ?? "";
                var key = level + "|" + message;
                // A record may carry its own repeat count; otherwise it counts once.
                var count = (long?)data["count"] ?? 1;
                var seconds = (double?)entry["t"] ?? 0;
                // Merging adds the counts, keeps the first time and the first non-null stack, and
                // moves last to this event. Only a new entry stores the message, cut to 2000
                // characters.
                problems[key] = problems.TryGetValue(key, out var existing)
                    ? (existing.level, existing.message, existing.stack ?? (string)data["stack"], existing.count + count, existing.first, seconds)
                    : (level, message.Length > 2000 ? message[..2000] : message, (string)data["stack"], count, seconds, seconds);
            }

            List<JObject> timeline = new();
            int truncated = 0;
            var kinds = new Dictionary<string, int>();
            var demoEndTimes = new List<double>();
            foreach (var line in File.ReadLines(Path.Combine(folder, "events.jsonl")))
            {
                try
                {
                    var entry = JObject.Parse(line);
                    var kind = (string)entry["kind"] ?? "unknown";
                    kinds.TryGetValue(kind, out var count);
                    kinds[kind] = count + 1;
                    if (kind == "demo_ending") demoEndTimes.Add((double)entry["t"]);
                    if (kind is "log" or "log_repeat") AddProblem(entry);
                    // Input and player-state events are counted but kept out of the timeline.
                    if (kind == "input_action" || kind == "player_state") continue;
                    // The timeline holds at most 50000 entries; any further entries are only
                    // counted as omitted.
                    if (timeline.Count < 50000) timeline.Add(entry); else truncated++;
                }
                catch (JsonException) { malformed++; }
            }

            // Sorting descending on the boolean puts Exception, Error and Assert first, then
            // orders each group by first appearance.
            var problemList = problems.Values.OrderByDescending(p => p.level is "Exception" or "Error" or "Assert").ThenBy(p => p.first)
                .Select(p => new { level = p.level, message = p.message, count = p.count, firstSeconds = p.first, lastSeconds = p.last, stack = p.stack }).ToArray();
            var report = new
            {
                reportVersion = 1,
                errors = new
                {
                    unique = problemList.Length,
                    total = problemList.Sum(p => p.count),
                    errors = problemList.Where(p => p.level is "Exception" or "Error" or "Assert").Sum(p => p.count),
                    warnings = problemList.Where(p => p.level == "Warning").Sum(p => p.count),
                    entries = problemList.Take(200),
                },
                frames = Statistics(frames),
                controlled = Statistics(controlled),
                byScene = byScene.ToDictionary(p => p.Key, p => Statistics(p.Value)),
                malformedLines = malformed,
                eventCounts = kinds,
                eventLimit = 50000,
                eventsOmitted = truncated,
                demoEndings = demoEndTimes,
                firstControlSeconds = firstControl,
                firstDemoEndMs = firstControl.HasValue ? demoEndTimes.Select(FromControl).ToArray() : Array.Empty<double>(),
                spikes,
                note = "flags=17 means focused, hero present, not paused/loading/cutscene; FPS from wall intervals; stationary != stuck; help markers are observer annotations; technical smoke != human playtest",
            };
            // Every value placed into the HTML goes through HtmlEncode, and null becomes empty
            // text.
            string H(object text) => WebUtility.HtmlEncode(text?.ToString() ?? "");
            File.WriteAllText(Path.Combine(folder, "report.json"), JsonConvert.SerializeObject(report, Formatting.Indented));
            var html = new StringBuilder("<!doctype html><meta charset='utf-8'><title>Demo QA</title><style>body{font:16px system-ui;background:#171b23;color:#eee;max-width:1100px;margin:30px auto;padding:20px}pre{white-space:pre-wrap;background:#242b37;padding:15px}td,th{padding:8px;border-bottom:1px solid #465366;text-align:left}svg{background:#242b37;width:100%;height:360px}a{color:#87c9ff}small{color:#bdc6d4}</style><h1>Bread &amp; Blades · Demo QA</h1>");
            html.Append("<p>Local test evidence. Check <a href='writer-status.json'>writer status</a> for clean close, losses and I/O failure. This report does not certify a human test.</p><p><a href='session.json'>Hardware / build</a> · <a href='frames.csv'>Every frame CSV</a> · <a href='events.jsonl'>All events and route</a> · <a href='report.json'>Summary JSON</a></p>");
            html.Append("<h2>Errors and warnings</h2>");
            if (problemList.Length == 0) html.Append("<p>No errors, exceptions or warnings were logged.</p>");
            else
            {
                html.Append("<table><tr><th>Level</th><th>Count</th><th>First (s)</th><th>Message</th></tr>");
                foreach (var problem in problemList.Take(200))
                    html.Append("<tr><td>").Append(H(problem.level)).Append("</td><td>").Append(problem.count).Append("</td><td>").Append(H(problem.firstSeconds.ToString("F1", CultureInfo.InvariantCulture))).Append("</td><td>").Append(H(problem.message)).Append(problem.stack != null ? "<br><small>" + H(problem.stack.Length > 600 ? problem.stack[..600] + "..." : problem.stack) + "</small>" : "").Append("</td></tr>");
                html.Append("</table>");
            }
            html.Append("<h2>Frame timing</h2><pre>").Append(H(JsonConvert.SerializeObject(report, Formatting.Indented))).Append("</pre>");
            if (File.Exists(Path.Combine(folder, "replay.bbr")))
                html.Append("<p>Data replay included: the team watches it in the Unity editor (Bread And Blades &gt; QA &gt; Assistir replay…) with this ZIP. <a href='replay.json'>Replay status</a></p>");
            // Routes come from the capped timeline, grouped by the scene number in each route
            // event.
            foreach (var group in timeline.Where(e => (string)e["kind"] == "route").GroupBy(e => (int)e["data"]!["scene"]!))
            {
                var points = group.Select(e => new { x = (double)e["data"]!["x"]!, z = (double)e["data"]!["z"]!, t = (double)e["t"]! }).ToArray();
                if (points.Length < 2) continue;
                var minimumX = points.Min(p => p.x);
                var minimumZ = points.Min(p => p.z);
                // One scale serves both axes, so the larger of the x and z extents maps to 900
                // units in the 960 viewBox, with a 20-unit margin. Math.Max(1, …) avoids dividing
                // by zero. Points spanning x 0–45 and z 0–10 give scale 20, so (45, 10) lands at
                // (920, 220).
                var scale = 900.0 / Math.Max(1, Math.Max(points.Max(p => p.x) - minimumX, points.Max(p => p.z) - minimumZ));
                var svg = new StringBuilder();
                for (int i = 0; i < points.Length; i++)
                {
                    var p = points[i];
                    // A new subpath (M) starts at the first point, after a gap over 1 second, or
                    // after a jump over 10 units in |dx|+|dz|, so pauses and teleports are not
                    // drawn as lines.
                    var move = i == 0 || p.t - points[i - 1].t > 1 || Math.Abs(p.x - points[i - 1].x) + Math.Abs(p.z - points[i - 1].z) > 10;
                    svg.Append(FormattableString.Invariant($"{(move ? 'M' : 'L')}{(p.x - minimumX) * scale + 20:F1},{(p.z - minimumZ) * scale + 20:F1} "));
                }
                // The heading uses the name from the first scene_loaded event with the same scene
                // number, or the number itself.
                var sceneName = (string)timeline.FirstOrDefault(e => (string)e["kind"] == "scene_loaded" && (int?)e["data"]?["scene"] == group.Key)?["data"]?["name"];
                html.Append("<h2>Route · ").Append(H(sceneName ?? group.Key.ToString())).Append("</h2><svg viewBox='0 0 960 960'><path fill='none' stroke='#91e0c4' stroke-width='3' d='").Append(svg).Append("'/></svg>");
            }
            html.Append("<h2>Timeline (first 2,000 significant events)</h2><table><tr><th>Seconds</th><th>Event</th><th>Data</th></tr>");
            // Route rows are dropped because they were drawn above, and the table stops at 2000
            // rows.
            foreach (var e in timeline.Where(e => !new[] { "route", "player_state", "input_action" }.Contains((string)e["kind"])).Take(2000))
                html.Append("<tr><td>").Append(H(e["t"])).Append("</td><td>").Append(H(e["kind"])).Append("</td><td>").Append(H(e["data"])).Append("</td></tr>");
            html.Append("</table><p>GPU/CPU recorder values may be delayed or unavailable (-1). Capture overhead and startup/loading frames remain visible. Compare full/performance/off runs on the same hardware and settings.</p>");
            File.WriteAllText(Path.Combine(folder, "report.html"), html.ToString());
        }
    }
}
