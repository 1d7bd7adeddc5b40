using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace ChatTalk.McpRelay {
    /// <summary>
    /// Keeps line writes non-blocking, so one stuck peer cannot freeze the relay.
    /// </summary>
    internal sealed class Pipe {
        const int Piece = 64 * 1024;
        /// <summary>
        /// Larger than MaxLineBytes, so one line of the maximum size fits in the queue.
        /// </summary>
        const long MaxQueuedBytes = 128 * 1024 * 1024;
        const long LineCost = 256;

        readonly Stream stream;
        readonly Action failed;
        volatile bool writing;
        int stalled;
        int failure;
        long queued;
        readonly BlockingCollection<byte[]> lines = new BlockingCollection<byte[]>();
        readonly ManualResetEvent drained = new ManualResetEvent(false);

        public Pipe(Stream stream, Action failed) {
            this.stream = stream;
            this.failed = failed;
            new Thread(Run) { IsBackground = true }.Start();
        }

        public void Send(byte[] line) {
            // A line that overflows the queue counts the same as a failed write.
            long cost = line.Length + LineCost;
            // Reserve the cost before queueing and undo it on overflow, so the total never stays
            // above the limit. Each line also counts 256 bytes, so 1000 empty lines cost 256000
            // bytes.
            if (Interlocked.Add(ref queued, cost) > MaxQueuedBytes) {
                Interlocked.Add(ref queued, -cost);
                Fail();
                return;
            }
            try {
                lines.Add(line);
            } catch (InvalidOperationException) {
                // Add throws once Finish has completed the queue; the line is dropped and its
                // reservation returned.
                Interlocked.Add(ref queued, -cost);
            }
        }

        public void Finish() {
            try { lines.CompleteAdding(); } catch (ObjectDisposedException) { }
        }

        public bool Drained(int ms) {
            return drained.WaitOne(ms);
        }

        /// <summary>Counts how long one write has stayed unfinished.</summary>
        public int Tick() {
            // An idle pipe always reports 0. Only a write in progress counts up, once per Watch
            // round.
            return writing ? Interlocked.Increment(ref stalled) : 0;
        }

        public bool Failed { get { return Interlocked.CompareExchange(ref failure, 0, 0) != 0; } }

        void Fail() {
            // Exchange makes the failure callback run at most once, however many writes fail.
            if (Interlocked.Exchange(ref failure, 1) == 0) failed();
        }

        void Run() {
            foreach (byte[] line in lines.GetConsumingEnumerable()) {
                // After a failure, lines are still taken from the queue, so the queued count falls
                // and Drained can complete.
                if (!Failed) {
                    try {
                        writing = true;
                        for (int at = 0; at < line.Length; at += Piece) {
                            stream.Write(line, at, Math.Min(Piece, line.Length - at));
                            stream.Flush();
                            // Resetting after every 64 KiB piece means a long line that keeps
                            // moving never reaches the stall limit.
                            Interlocked.Exchange(ref stalled, 0);
                        }
                        stream.WriteByte((byte)'\n');
                        stream.Flush();
                    } catch (Exception) {
                        Fail();
                    }
                    writing = false;
                    Interlocked.Exchange(ref stalled, 0);
                }
                Interlocked.Add(ref queued, -(line.Length + LineCost));
            }
            // Set only after Finish has completed the queue and every line has left it.
            drained.Set();
        }
    }

    /// <summary>Writes the client's answers without line buffering or console encoding.</summary>
    internal sealed class ClientOutput : Stream {
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr GetStdHandle(int which);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool WriteFile(IntPtr file, IntPtr bytes, uint count,
                                     out uint written, IntPtr overlapped);

        /// <summary>
        /// -11 is the standard output handle.
        /// </summary>
        readonly IntPtr handle = GetStdHandle(-11);

        public override void Write(byte[] buffer, int offset, int count) {
            // Pinned so the address passed to WriteFile stays valid for the whole call.
            GCHandle held = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            try {
                // WriteFile may write fewer bytes than asked for, so the loop continues until all
                // are written.
                while (count > 0) {
                    uint written;
                    if (!WriteFile(handle,
                                   Marshal.UnsafeAddrOfPinnedArrayElement(buffer, offset),
                                   (uint)count, out written, IntPtr.Zero))
                        throw new IOException("client output " + Marshal.GetLastWin32Error());
                    offset += (int)written;
                    count -= (int)written;
                }
            } finally {
                held.Free();
            }
        }

        public override void Flush() { }
        public override bool CanRead { get { return false; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return true; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }
        public override int Read(byte[] buffer, int offset, int count) {
            throw new NotSupportedException();
        }
        public override long Seek(long offset, SeekOrigin origin) {
            throw new NotSupportedException();
        }
        public override void SetLength(long value) { throw new NotSupportedException(); }
    }

    internal sealed class Worker {
        public Process Process;
        public Stream Input;
        public Pipe Pipe;
        public bool Joining;
    }

    internal sealed class Note {
        public string Method;
        public object Id;
        public string Key;
        public Dictionary<string, object> Message;

        /// <summary>
        /// A request has a method and an id, an answer has an id only, and a notification has a
        /// method only.
        /// </summary>
        public bool IsRequest { get { return Method != null && Id != null; } }
        public bool IsAnswer { get { return Method == null && Id != null; } }
    }

    internal sealed class Waiting {
        public byte[] Line;
        public Note Note;
    }

    internal static class Program {
        // A slow update or ChatTalk startup saturates on the last delay
        // until the overall limit is reached.
        const int FirstRetryMs = 1000;
        const int MaxRetryMs = 15000;
        const int GiveUpMs = 300000;
        const int ReplayWaitMs = 30000;
        const int MaxHeld = 64;
        const int MaxLineBytes = 64 * 1024 * 1024;
        /// <summary>
        /// Larger than MaxLineBytes, so a single line of the maximum size can still be held.
        /// </summary>
        const int MaxHeldBytes = 96 * 1024 * 1024;
        const int StopWaitMs = 5000;
        const int KillWaitMs = 2000;
        const int WriteLimitTicks = 30; // about 30 seconds per write attempt
        const int BrokenLimitTicks = 30; // about 30 seconds without a live bridge
        const int FlushWaitMs = 2000;
        const int ExitBadArguments = 64;
        const int ExitNoTarget = 69;
        const int ExitClientStuck = 74;
        const int ExitGaveUp = 75;
        const int ExitChanged = 76;

        const string Waits = "챗톡이 업데이트로 다시 시작하는 중입니다. 잠시 뒤 다시 시도해 주세요. " +
            "보낸 글은 같은 client_key 로 확인할 수 있습니다.";

        static readonly object Gate = new object();
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer {
            MaxJsonLength = int.MaxValue,
            RecursionLimit = 1000,
        };

        static Pipe toClient;
        static string link;
        static string folder;

        // Nothing below is safe to touch without holding Gate.
        static Worker worker;          // bridge now
        static Worker dead;            // finished worker still being stopped
        static byte[] initializeLine;  // the client's handshake
        static byte[] initializedLine; // the client's initialized notification
        static string initializeKey;
        static string agreement;       // protocol + tools offered the client
        static bool connected;         // a bridge ever answered the initialize
        static bool retrying;          // a worker is being brought back
        static bool changed;
        static bool clientClosed;
        static bool ended;
        static volatile bool clientGone; // stdout is broken; no lock may be needed
        static int rejoinRun;          // numbers each retry; overlaps cannot add up

        static readonly Dictionary<string, object> InFlight =
            new Dictionary<string, object>();
        static readonly List<Waiting> Held = new List<Waiting>();
        static AutoResetEvent attempt; // signalled when a worker's answer arrives

        static int Main(string[] args) {
            // The link is placed unquoted into the worker's command line, so only these characters
            // are accepted.
            if (args.Length != 2 || args[0] != "--link" ||
                !Regex.IsMatch(args[1], "^[A-Za-z0-9_.-]{1,200}$")) return ExitBadArguments;
            link = args[1];
            folder = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            toClient = new Pipe(new ClientOutput(), ClientLost);

            lock (Gate) {
                // Start sets worker, so it runs under Gate like every other change to it.
                if (!Start()) return ExitNoTarget;
            }
            new Thread(Watch) { IsBackground = true }.Start();
            ReadLines(Console.OpenStandardInput(), OnClientLine);

            Worker gone;
            lock (Gate) {
                clientClosed = true;
                gone = worker ?? dead;
                worker = null; dead = null;
            }
            // Wakes a retrier blocked in WaitOne, so it sees clientClosed and returns.
            Signal();
            if (gone != null) Stop(gone);
            Finish(0);
            return 0;
        }

        static string Target() {
            try {
                string path = File.ReadAllText(Path.Combine(folder, "target.txt"),
                                               Encoding.UTF8).Trim();
                // Only an absolute path to an existing .exe file is accepted; anything else, or a
                // failed read, yields null.
                return path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) &&
                    Path.IsPathRooted(path) && File.Exists(path) ? path : null;
            } catch (Exception) {
                return null;
            }
        }

        // --- the worker --------------------------------------------------

        static bool Start() {   // holds Gate
            string target = Target();
            if (target == null) return false;
            ProcessStartInfo info = new ProcessStartInfo(target, "--mcp-stdio --link " + link) {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardInput = true, RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            Process process;
            try {
                process = Process.Start(info);
            } catch (Exception) {
                return false;
            }

            Worker started = new Worker { Process = process, Input = process.StandardInput.BaseStream };
            // A failed write kills the process. Its reader then ends, and OnWorkerGone starts the
            // retry.
            started.Pipe = new Pipe(started.Input, delegate { Kill(started); });
            worker = started;

            Thread reader = new Thread(delegate() {
                ReadLines(process.StandardOutput.BaseStream,
                          delegate(byte[] line) { OnWorkerLine(started, line); });
                OnWorkerGone(started);
            }) { IsBackground = true };
            // Copying the worker's error output keeps it draining, so a full error pipe cannot
            // block the worker.
            Thread errors = new Thread(delegate() {
                try { process.StandardError.BaseStream.CopyTo(Console.OpenStandardError()); }
                catch (Exception) { }
            }) { IsBackground = true };
            reader.Start();
            errors.Start();
            return true;
        }

        static void Kill(Worker target) {
            try { target.Process.Kill(); } catch (Exception) { }
        }

        static bool Stop(Worker target) {
            // No more lines are accepted. Queued ones get up to 2 s to drain before input is
            // closed, then the process gets 5 s to exit and 2 s more after Kill.
            target.Pipe.Finish();
            try {
                if (target.Pipe.Drained(FlushWaitMs)) target.Input.Close();
                if (target.Process.WaitForExit(StopWaitMs)) return true;
                target.Process.Kill();
                return target.Process.WaitForExit(KillWaitMs);
            } catch (Exception) {
                // Reports whether the process has ended, even after a failure while stopping it.
                try { return target.Process.HasExited; } catch (Exception) { return false; }
            }
        }

        // Once a second, look for writes to the worker or the client that
        // failed or stopped moving.
        static void Watch() {
            int broken = 0;
            while (true) {
                Thread.Sleep(FirstRetryMs);
                Worker current;
                lock (Gate) current = worker;

                // A write that never returns makes no answer possible; kill it
                // so the worker's death triggers the retry instead of a hang.
                broken = current != null && current.Pipe.Failed ? broken + 1 : 0;
                if (current != null && (broken > 0 || current.Pipe.Tick() >= WriteLimitTicks))
                    Kill(current);

                // Past the time limit, give up even if that write never returns.
                if (broken >= BrokenLimitTicks) Abandon(current);

                // The client stopped reading while we had something to send, so
                // no correct reply was physically possible; give up on it.
                if (toClient.Tick() >= WriteLimitTicks) EndForClient();
            }
        }

        static void Abandon(Worker stuck) {
            // Releases only if the stuck worker is still the current one.
            lock (Gate) { if (worker == stuck) Release(stuck); }  // replies refused
            GiveUp(ExitGaveUp);
        }

        // Writing to the client failed. Nobody will read a reply, so stop the
        // worker and stop taking new work.
        static void ClientLost() {
            clientGone = true;
            // The failure may be reported from inside Send while Gate is held, or from the writer
            // thread. Stopping the worker waits seconds, so it runs on its own thread.
            new Thread(EndForClient) { IsBackground = true }.Start();
        }

        static void EndForClient() {
            Worker gone;
            lock (Gate) {
                // Whichever shutdown path sets ended first is the only one that stops the worker.
                if (clientClosed || ended) return;
                ended = true;
                gone = worker ?? dead;
                worker = null; dead = null;
            }
            if (gone != null) Stop(gone);
            Environment.Exit(ExitClientStuck);
        }

        // --- reading lines -----------------------------------------------

        static void ReadLines(Stream stream, Action<byte[]> take) {
            byte[] chunk = new byte[64 * 1024];
            MemoryStream line = new MemoryStream();
            try {
                while (true) {
                    int read = stream.Read(chunk, 0, chunk.Length);
                    // A read of 0 means the stream has ended.
                    if (read <= 0) break;
                    int lineStart = 0;
                    for (int i = 0; i < read; i++) {
                        if (chunk[i] != (byte)'\n') continue;
                        line.Write(chunk, lineStart, i - lineStart);
                        lineStart = i + 1;
                        // Blank lines are skipped.
                        if (line.Length > 0) take(line.ToArray());
                        line.SetLength(0);
                    }
                    line.Write(chunk, lineStart, read - lineStart);
                    // Only a partial line is checked, so reading stops when an unfinished line
                    // grows past 64 MiB, as if the stream had closed.
                    if (line.Length > MaxLineBytes) break;
                }
            } catch (IOException) { }
            catch (ObjectDisposedException) { }
        }

        static Note Look(byte[] line) {
            Note note = new Note();
            try {
                Dictionary<string, object> value = Json.DeserializeObject(
                    Encoding.UTF8.GetString(line)) as Dictionary<string, object>;
                // A line that is not a JSON object, or does not parse, yields a Note with no
                // method or id and is still forwarded.
                if (value == null) return note;
                note.Message = value;
                object raw;
                if (value.TryGetValue("method", out raw)) note.Method = raw as string;
                if (value.TryGetValue("id", out raw)) { note.Id = raw; note.Key = Key(raw); }
            } catch (Exception) { }
            return note;
        }

        // JSON-RPC permits different spellings for the same number. Compare the
        // value, not its text: a later round then never waits forever.
        static string Key(object id) {
            // The serialized form keeps types apart: the string id "1" becomes "\"1\"" while the
            // number 1 becomes "1".
            return Json.Serialize(id);
        }

        // --- from the client ---------------------------------------------

        static void Refuse(object id) {
            toClient.Send(Encoding.UTF8.GetBytes(Json.Serialize(new Dictionary<string, object> {
                { "jsonrpc", "2.0" }, { "id", id },
                { "error", new Dictionary<string, object> {
                    { "code", -32000 }, { "message", Waits } } },
            })));
        }

        static void Pass(byte[] line, Note note) {  // holds Gate
            if (clientGone) return;        // no client to answer or to tell off
            // Recorded so the request can be refused if this worker dies before answering.
            if (note.IsRequest) InFlight[note.Key] = note.Id;
            worker.Pipe.Send(line);
        }

        static string CancelledKey(Note note) {
            object raw;
            Dictionary<string, object> value = note.Message != null &&
                note.Message.TryGetValue("params", out raw) ?
                raw as Dictionary<string, object> : null;
            if (value == null || !value.TryGetValue("requestId", out raw)) return null;
            return Key(raw);
        }

        static void OnClientLine(byte[] line) {
            Note note = Look(line);
            lock (Gate) {
                // After shutdown, requests get a refusal and notifications are dropped.
                if (ended) {
                    if (note.IsRequest) Refuse(note.Id);
                    return;
                }

                bool cancels = note.Method == "notifications/cancelled";
                if (cancels) {
                    string key = CancelledKey(note);
                    int index = Held.FindIndex(item => item.Note.Key == key);
                    // A held request that the client cancels is removed and never reaches a
                    // worker.
                    if (index >= 0) { Held.RemoveAt(index); return; }
                }

                if (worker != null && !worker.Joining && !worker.Pipe.Failed) {
                    if (note.Method == "initialize" && note.Id != null) {
                        // Kept for replay to a replacement; the key picks out its answer.
                        initializeLine = line; initializeKey = note.Key;
                    } else if (note.Method == "notifications/initialized") {
                        initializedLine = line;
                    }
                    Pass(line, note);
                } else if (note.Method == "initialize") {
                    // An initialize is refused rather than held while no live worker exists.
                    if (note.Id != null) Refuse(note.Id);
                } else if (note.Method == "notifications/initialized") {
                    // Kept for replay to a replacement, not held.
                    initializedLine = line;
                } else if (!cancels) {
                    // When the hold is full, requests are refused and notifications are dropped.
                    if (HeldFits(line))
                        Held.Add(new Waiting { Line = line, Note = note });
                    else if (note.IsRequest)
                        Refuse(note.Id);
                }
            }
        }

        // The hold needs a size limit too. A parsed message uses more memory than
        // its text, so do not turn the request cap into an unbounded container.
        static bool HeldFits(byte[] line) {
            // The new line counts toward the size limit; the count check allows at most 64 held
            // lines.
            long bytes = line.Length;
            foreach (Waiting item in Held) bytes += item.Line.Length;
            return Held.Count < MaxHeld && bytes <= MaxHeldBytes;
        }

        // --- from the worker ---------------------------------------------

        // Sort an object's members by key, also inside nested objects and arrays.
        static object Sorted(object value) {
            Dictionary<string, object> dictionary = value as Dictionary<string, object>;
            if (dictionary != null) {
                // Ordinal sorting makes two capability objects with the same members in a
                // different order serialize to the same text.
                SortedDictionary<string, object> sorted = new SortedDictionary<string, object>(StringComparer.Ordinal);
                foreach (KeyValuePair<string, object> one in dictionary) sorted[one.Key] = Sorted(one.Value);
                return sorted;
            }
            object[] array = value as object[];
            return array == null ? value : Array.ConvertAll(array, Sorted);
        }

        static string Agreed(Note note) {
            object raw;
            Dictionary<string, object> result = note.Message.TryGetValue("result", out raw) ?
                raw as Dictionary<string, object> : null;
            if (result == null || !result.TryGetValue("protocolVersion", out raw) ||
                !(raw is string)) return null;
            object offered;
            result.TryGetValue("capabilities", out offered);
            // Absent capabilities serialize as null, which still compares equal between rounds.
            return Json.Serialize(new object[] { raw, Sorted(offered) });
        }

        static void OnWorkerLine(Worker from, byte[] line) {
            Note note = Look(line);
            lock (Gate) {
                // Lines from a worker that has been released or replaced are dropped.
                if (worker != from) return;

                if (note.IsAnswer && note.Key == initializeKey) {
                    string next = Agreed(note);
                    if (from.Joining) {
                        // The replacement is accepted only if its protocol version and sorted
                        // capabilities match the first agreement exactly. A missing
                        // protocolVersion counts as no agreement and does not set changed.
                        if (next != null && next == agreement) Rejoin(from);
                        else { changed = next != null; Release(from); }
                        Signal();
                        // The replayed initialize answer never reaches the client, which already
                        // holds the first one.
                        return;
                    }
                    if (next != null) { connected = true; agreement = next; }
                }
                // While joining, any other output of the replacement is dropped.
                if (from.Joining) return;

                if (note.IsAnswer) InFlight.Remove(note.Key);
                toClient.Send(line);
            }
        }

        static void Release(Worker from) {
            from.Joining = false;
            // dead keeps the worker so it can be stopped before a replacement starts.
            worker = null; dead = from;
            // No answer from this worker will be passed on any more, so every request sent to it
            // is refused now.
            foreach (object id in InFlight.Values) Refuse(id);
            InFlight.Clear();
        }

        // The bridge comes back and behaves exactly as before; hide that from
        // the client so its cached tool names and open session are not undermined.
        static void Rejoin(Worker from) {     // holds Gate
            from.Joining = false;
            retrying = false;     // later worker deaths may retry again
            // Replayed only after the initialize answer, in the same order as the client's own
            // handshake.
            if (initializedLine != null) from.Pipe.Send(initializedLine);
            toClient.Send(Encoding.UTF8.GetBytes(
                "{\"jsonrpc\":\"2.0\",\"method\":\"notifications/tools/list_changed\"}"));
            // Held lines go out in arrival order; Pass records the requests in InFlight.
            foreach (Waiting item in Held) Pass(item.Line, item.Note);
            Held.Clear();
        }

        static void OnWorkerGone(Worker from) {
            int code;
            bool cleanQuit;
            bool clientDone;
            lock (Gate) {
                if (worker != from) return;
                Release(from);
                clientDone = clientClosed || ended;
                // A worker that never answered an initialize makes the relay exit with the
                // worker's own exit code.
                cleanQuit = !connected;   // a never-connected worker should not retry

                if (!cleanQuit && !clientDone && !retrying) {
                    retrying = true;
                    attempt = new AutoResetEvent(false);
                    int run = ++rejoinRun;
                    AutoResetEvent signal = attempt;
                    new Thread(delegate() { Rejoining(run, signal); }) { IsBackground = true }.Start();
                } else if (retrying) {
                    Signal();
                }
            }
            if (!clientDone && cleanQuit) {
                // Used when the worker cannot be stopped or its exit code cannot be read.
                code = 1;
                if (Stop(from)) {
                    try { code = from.Process.ExitCode; } catch (Exception) { }
                }
                Finish(code);   // the bridge ended on its own
            }
        }

        static void Signal() {
            AutoResetEvent signal = attempt;
            if (signal != null) signal.Set();
        }

        static void Rejoining(int run, AutoResetEvent signal) {
            Stopwatch clock = Stopwatch.StartNew();
            int delay = FirstRetryMs;
            while (clock.ElapsedMilliseconds < GiveUpMs) {
                long remaining = GiveUpMs - clock.ElapsedMilliseconds;
                // Delays run 1, 2, 4, 8, then 15 s each, cut short at the 300 s limit.
                Thread.Sleep((int)Math.Min(delay, remaining));
                delay = Math.Min(delay * 2, MaxRetryMs);

                // The client may have closed while this process waited. Starting
                // a fresh bridge then would do ChatTalk's work for nobody.
                Worker waiting;
                lock (Gate) {
                    if (clientClosed || ended || run != rejoinRun) return;
                    waiting = dead;
                }
                if (waiting != null) {
                    // A new worker is never started while the old one may still be running.
                    if (!Stop(waiting)) continue;  // the old worker has not stopped yet
                    lock (Gate) { if (dead == waiting) dead = null; }
                }
                Worker started;
                lock (Gate) {
                    if (clientClosed || ended) return;   // nothing is waiting for this
                    // The replacement answered with a different agreement.
                    // Repeating the same launch cannot fix it, so report the
                    // problem now.
                    if (changed) break;
                    if (worker != null || !Start()) continue;  // the target file may be replaced meanwhile
                    // Drops a signal left from an earlier round, so the wait below is for this
                    // replacement only.
                    signal.Reset();
                    started = worker;
                    started.Joining = true;
                    started.Pipe.Send(initializeLine);
                }
                // A bridge starts by loading ChatTalk, so allow it a real
                // startup. Waiting must never outlive the whole attempt; the
                // reader or finish path that notices the death signals us.
                long left = Math.Max(1, GiveUpMs - clock.ElapsedMilliseconds);
                signal.WaitOne((int)Math.Min(ReplayWaitMs, left));
                lock (Gate) {
                    // retrying is false once Rejoin has accepted the replacement.
                    if (!retrying || run != rejoinRun) return;  // the bridge came back, or the client went
                    if (changed) break;            // no bridge that the client may use
                    // A replacement that did not answer in time becomes dead and is stopped at the
                    // start of the next round.
                    if (worker == started) Release(started);  // refuse possible duplicates
                }
                // Otherwise start another one after the next delay.
            }
            // Exits with 76 when a replacement answered with a different agreement, otherwise 75.
            GiveUp(changed ? ExitChanged : ExitGaveUp);  // the client may try again
        }

        static void GiveUp(int code) {
            Worker gone;
            lock (Gate) {
                if (clientClosed || ended) return;
                ended = true;
                // Held requests get a refusal; held notifications are dropped.
                foreach (Waiting item in Held)
                    if (item.Note.IsRequest) Refuse(item.Note.Id);
                Held.Clear();
                gone = worker ?? dead;
                worker = null; dead = null;
            }
            if (gone != null) Stop(gone);
            Finish(code);
        }

        /// <summary>Lets queued answers reach the client before exiting.</summary>
        static void Finish(int code) {
            toClient.Finish();
            // Waits at most 2 s, then exits whether or not the client took everything.
            toClient.Drained(FlushWaitMs);
            Environment.Exit(code);
        }
    }
}
