/*
 * Records per-frame metrics and named events from any thread into a bounded in-memory queue, and
 * one background thread drains that queue into frames.csv and events.jsonl inside the session
 * folder. AddFrame and AddEvent take a shared lock, stamp a sequence number, and either enqueue
 * the row or count it as dropped. The worker writes rows in batches, flushes about once a second
 * and rewrites writer-status.json about every five seconds. Dispose sets the stopping flag and
 * joins the worker, which drains what remains, closes both files, runs QaAuditReport.Generate,
 * writes a final status and, when an archive directory was given, zips the session. An exception
 * on the worker records its type name in Failure, after which every later add is dropped.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace Assets.Project.Core.Scripts.QA
{
    public sealed class QaAuditWriter : IDisposable
    {
        /// <summary>
        /// One frame's measurements; AddEvent fills only Seconds and Index.
        /// </summary>
        public struct Frame
        {
            public long Index;
            public double Seconds, WallMs, UnityMs, CpuMs, GpuMs, AuditMs;
            public long GcBytes, MemoryBytes;
            public int Scene, Flags, Collections;
            public ulong GpuTimestamp;
        }
        /// <summary>
        /// A queued entry: a null Kind makes it a CSV frame row, and any other Kind makes it a JSON
        /// event line.
        /// </summary>
        struct Row
        {
            public Frame Frame;
            public string Kind;
            public object Data;
            public long Sequence;
        }

        readonly ConcurrentQueue<Row> queue = new ConcurrentQueue<Row>();
        readonly AutoResetEvent wake = new AutoResetEvent(false);
        readonly Thread worker;
        readonly object gate = new object();
        readonly int capacity;
        readonly long byteLimit;
        readonly string archiveDirectory;
        volatile bool stopping;
        volatile string failure;
        /// <summary>
        /// sequence counts every attempted add, dropped ones included, so gaps in the seq column
        /// show drops. bytes totals the written line lengths and is compared against byteLimit.
        /// </summary>
        long sequence, dropped, written, bytes;
        int pending;
        /// <summary>
        /// Previous column values used by Repeat; long.MinValue makes the first frame row write
        /// every column.
        /// </summary>
        long lastScene = long.MinValue, lastFlags = long.MinValue, lastGc = long.MinValue;
        long lastMemory = long.MinValue, lastCollections = long.MinValue;

        public long RawBytes => Interlocked.Read(ref bytes);

        /// <summary>
        /// session.json is written synchronously before the worker starts, so it exists even if the
        /// worker later fails. The default byteLimit is 512 MiB.
        /// </summary>
        public QaAuditWriter(string folder, object metadata, int capacity = 8192, long byteLimit = 512L * 1048576,
            string archiveDirectory = null)
        {
            Folder = Path.GetFullPath(folder);
            this.capacity = capacity;
            this.byteLimit = byteLimit;
            this.archiveDirectory = archiveDirectory;
            Directory.CreateDirectory(Folder);
            File.WriteAllText(Path.Combine(Folder, "session.json"),
                JsonConvert.SerializeObject(metadata, Formatting.Indented));
            // As a background thread, the worker does not keep the process alive, so without
            // Dispose the drain, report and archive steps may never run.
            worker = new Thread(Run) { IsBackground = true, Name = "BreadAndBlades QA writer" };
            worker.Start();
        }

        public string Folder { get; }
        public long Dropped => Interlocked.Read(ref dropped);
        public string Failure => failure;
        public long Written => Interlocked.Read(ref written);
        public int Pending => Volatile.Read(ref pending);
        public string ArchivePath { get; private set; }
        public string ArchiveFailure { get; private set; }

        public void AddFrame(Frame frame) => Enqueue(new Row { Frame = frame });

        public void AddEvent(double seconds, long frame, string kind, object data)
            => Enqueue(new Row
            {
                Frame = new Frame { Seconds = seconds, Index = frame },
                Kind = kind,
                Data = data
            });

        /// <summary>
        /// The lock orders sequence numbers and the stopping check against Dispose, so no row can
        /// be enqueued after Dispose has set stopping.
        /// </summary>
        void Enqueue(Row row)
        {
            lock (gate)
            {
                row.Sequence = Interlocked.Increment(ref sequence);
                // With the default capacity of 8192, the 8193rd row not yet taken by the worker is
                // dropped; a dropped row still uses up a sequence number.
                if (stopping || failure != null || Volatile.Read(ref pending) >= capacity)
                {
                    Interlocked.Increment(ref dropped);
                    return;
                }

                Interlocked.Increment(ref pending);
                queue.Enqueue(row);
                // Wakes the worker early from its 250 ms wait.
                wake.Set();
            }
        }

        void Run()
        {
            try
            {
                // Both files are overwritten rather than appended, and are UTF-8 without a byte
                // order mark.
                using (var frames = new StreamWriter(Path.Combine(Folder, "frames.csv"), false,
                    new UTF8Encoding(false), 65536))
                using (var events = new StreamWriter(Path.Combine(Folder, "events.jsonl"), false,
                    new UTF8Encoding(false), 32768))
                {
                    frames.WriteLine(
                        "seq,frame,t_s,scene,flags,wall_ms,unity_ms,cpu_previous_ms,gpu_delayed_ms,gpu_timestamp,gc_previous_bytes,memory_bytes,gc_collections,audit_previous_ms");
                    DateTime nextFlush = DateTime.UtcNow, nextStatus = nextFlush;
                    // After stopping is set, the loop keeps going until the queue is empty, so
                    // rows accepted before Dispose are still written.
                    while (!stopping || !queue.IsEmpty)
                    {
                        // At most 2048 rows per pass, so the flush and status checks still run
                        // under constant load.
                        for (int batch = 0; batch < 2048 && queue.TryDequeue(out Row row); batch++)
                        {
                            Interlocked.Decrement(ref pending);
                            // Once the byte limit is reached, the remaining rows are still
                            // dequeued but counted as dropped; the check comes before writing, so
                            // the last written line can pass the limit.
                            if (RawBytes >= byteLimit)
                            {
                                Interlocked.Increment(ref dropped);
                                continue;
                            }

                            string line;
                            if (row.Kind == null)
                            {
                                Frame frame = row.Frame;
                                // Memory is rounded down to a multiple of 64 KiB, so 200000
                                // becomes 196608 and small changes repeat and are blanked by
                                // Repeat. Negative values pass through unchanged.
                                long memoryBoundary = frame.MemoryBytes < 0
                                    ? frame.MemoryBytes
                                    : frame.MemoryBytes / 65536 * 65536;
                                // The scene, flags, gc, memory and collections columns are empty
                                // when they match the previous frame row.
                                line = FormattableString.Invariant(
                                    $"{row.Sequence},{frame.Index},{frame.Seconds:F3},{Repeat(frame.Scene, ref lastScene)},{Repeat(frame.Flags, ref lastFlags)},{frame.WallMs:F1},{frame.UnityMs:F1},{frame.CpuMs:F1},{frame.GpuMs:F1},,{Repeat(frame.GcBytes, ref lastGc)},{Repeat(memoryBoundary, ref lastMemory)},{Repeat(frame.Collections, ref lastCollections)},{frame.AuditMs:F1}");
                                frames.WriteLine(line);
                            }
                            else
                            {
                                line = JsonConvert.SerializeObject(new
                                {
                                    Sequence = row.Sequence,
                                    Frame = row.Frame.Index,
                                    row.Frame.Seconds,
                                    row.Kind,
                                    row.Data
                                }, Formatting.None);
                                events.WriteLine(line);
                            }

                            // Counts the UTF-8 byte length plus one for the line terminator.
                            Interlocked.Add(ref bytes, Encoding.UTF8.GetByteCount(line) + 1);
                            Interlocked.Increment(ref written);
                        }

                        DateTime now = DateTime.UtcNow;
                        // Flushes at most once a second while running, and on every pass once
                        // stopping.
                        if (stopping || now >= nextFlush)
                        {
                            frames.Flush();
                            events.Flush();
                            nextFlush = now.AddSeconds(1);
                        }

                        if (now >= nextStatus)
                        {
                            Status(false);
                            nextStatus = now.AddSeconds(5);
                        }

                        // Waits only when idle and not stopping; the 250 ms timeout keeps the
                        // flush and status timers running.
                        if (queue.IsEmpty && !stopping) wake.WaitOne(250);
                    }

                    // Both files are closed before QaAuditReport.Generate runs on the folder.
                    frames.Flush();
                    events.Flush();
                    frames.Dispose();
                    events.Dispose();
                    QaAuditReport.Generate(Folder);
                    Status(true);
                    // The archive is built after the final status, so the zipped
                    // writer-status.json shows complete.
                    if (archiveDirectory != null) ExportArchive();
                }
            }
            catch (Exception exception)
            {
                // Only the type name is kept. Because Enqueue checks failure, every later add is
                // dropped, and this status write is a single best-effort attempt.
                failure = exception.GetType().Name;
                try { Status(false); }
                catch { }
            }
        }

        /// <summary>
        /// Returns an empty string when the value is unchanged, otherwise stores it and returns it
        /// as text; scenes 3, 3, 4 give "3", "", "4". It is called only on the worker thread.
        /// </summary>
        static string Repeat(long value, ref long previous)
        {
            if (value == previous) return "";
            previous = value;
            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Tries archiveDirectory first, then the folder's parent. ArchiveFailure joins the failure
        /// type names with "; " and stays set even when the fallback succeeds.
        /// </summary>
        void ExportArchive()
        {
            string name = "BreadAndBlades_Metricas_" + Path.GetFileName(Folder) + ".zip";
            try
            {
                ArchivePath = WriteArchive(archiveDirectory, name);
            }
            catch (Exception firstFailure)
            {
                ArchiveFailure = firstFailure.GetType().Name;
                try
                {
                    ArchivePath = WriteArchive(Path.GetDirectoryName(Folder), name);
                }
                catch (Exception secondFailure)
                {
                    ArchiveFailure += "; " + secondFailure.GetType().Name;
                }
            }
        }

        /// <summary>
        /// Writes the zip under a unique temporary name opened with CreateNew, then moves it to the
        /// target. The finally block removes the temporary file if the move did not happen.
        /// File.Move throws if the target already exists, which sends ExportArchive to its
        /// fallback.
        /// </summary>
        string WriteArchive(string destination, string name)
        {
            Directory.CreateDirectory(destination);
            string target = Path.Combine(destination, name);
            string partial = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var file = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (var archive = new ZipArchive(file, ZipArchiveMode.Create))
                {
                    // Every name in this list must exist; a missing one throws and the archive
                    // attempt fails.
                    foreach (string requiredFile in new[]
                             {
                                 "session.json", "frames.csv", "events.jsonl", "report.json", "report.html",
                                 "writer-status.json"
                             })
                    {
                        ZipArchiveEntry entry =
                            archive.CreateEntry(requiredFile, CompressionLevel.Optimal);
                        using (var source = File.OpenRead(Path.Combine(Folder, requiredFile)))
                        using (Stream output = entry.Open()) source.CopyTo(output);
                    }

                    foreach (string optionalFile in new[] { "replay.bbr", "replay.json" })
                    {
                        string sourcePath = Path.Combine(Folder, optionalFile);
                        if (!File.Exists(sourcePath)) continue;
                        ZipArchiveEntry entry = archive.CreateEntry(optionalFile,
                            optionalFile == "replay.bbr" ? CompressionLevel.NoCompression : CompressionLevel.Optimal);
                        using (var source = File.OpenRead(sourcePath))
                        using (Stream output = entry.Open()) source.CopyTo(output);
                    }
                }

                File.Move(partial, target);
                return target;
            }
            finally
            {
                if (File.Exists(partial)) File.Delete(partial);
            }
        }

        /// <summary>
        /// Writes to a temporary file, then replaces or moves it into place. For a non-final
        /// status, an IO or access error abandons the write. For the final status it retries every
        /// 100 ms; the 21st failed attempt propagates to Run's catch.
        /// </summary>
        void Status(bool complete)
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    string target = Path.Combine(Folder, "writer-status.json");
                    string temporary = Path.Combine(Folder, "writer-status.tmp");
                    File.WriteAllText(temporary, JsonConvert.SerializeObject(new
                    {
                        complete,
                        written = Written,
                        dropped = Dropped,
                        pending = Pending,
                        rawBytes = RawBytes,
                        rawByteLimit = byteLimit,
                        endpointTruncated = RawBytes >= byteLimit,
                        error = failure
                    }));
                    if (File.Exists(target)) File.Replace(temporary, target, null);
                    else File.Move(temporary, target);
                    break;
                }
                catch (IOException) when (!complete || attempt < 20)
                {
                    if (!complete) break;
                    Thread.Sleep(100);
                }
                catch (UnauthorizedAccessException) when (!complete || attempt < 20)
                {
                    if (!complete) break;
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// A second call returns at once without joining. Join blocks until the drain, report and
        /// archive finish. The event is disposed only after the worker can no longer use it.
        /// </summary>
        public void Dispose()
        {
            lock (gate)
            {
                if (stopping) return;
                stopping = true;
                wake.Set();
            }

            worker.Join();
            wake.Dispose();
        }
    }
}
