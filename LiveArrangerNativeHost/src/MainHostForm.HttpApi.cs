/*
 * Runs the host's background service loop on a Windows Forms timer. Each tick syncs the plugin
 * registry every 50 ticks, checks every 25 ticks whether the studio app is still running, drains
 * queued connections on tcpListener, then handles cloud reporting and the relay pull. Each
 * connection carries one HTTP request, parsed by hand from raw bytes: an Origin check and a CORS
 * preflight come first, then a chain of path-prefix branches sets resp, and a shared tail writes
 * it as a JSON 200 reply. The branches drive VST channel processes, MIDI split and scaler hooks,
 * the style sampler pipe, workspace config files, and file or folder pickers. They share state
 * through form fields such as plugins, channelProcesses, the saved audio settings and the relay
 * flags, and through static members of WinMmMidiGrabber and WinVstMidiInjector.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Diagnostics;
using System.Threading;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using Microsoft.Win32;
using System.Linq;
using System.Text.RegularExpressions;

namespace LiveArrangerNativeHost
{
    public partial class MainHostForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Builds the relay client and the polling timer, attaches their handlers, then starts the
        /// timer. Each call creates a fresh WebClient and timer and attaches handlers again, so a
        /// second call leaves the first timer ticking alongside the new one. Everything inside the
        /// Tick handler runs on the thread that owns the form's message loop, so request parsing,
        /// file I/O, dialogs and UI refreshes all share that thread, and a slow branch delays the
        /// next tick.
        /// </summary>
        private void StartRealtimePollTimer()
        {
            // ── DEEP MILLISECOND TIMING OPTIMIZATION ──
            try { timeBeginPeriod(1); } catch { }
            // Raises the whole host process to the High priority class; any exception from the
            // change is swallowed and the process keeps its current priority.
            try { System.Diagnostics.Process.GetCurrentProcess().PriorityClass = System.Diagnostics.ProcessPriorityClass.High; } catch { }

            // A single WebClient serves every relay pull. A WebClient runs one asynchronous
            // operation at a time, which is why relayBusy gates each new pull further down.
            // Downloaded strings are decoded as UTF-8.
            relayClient = new WebClient { Encoding = System.Text.Encoding.UTF8 };
            // The completion handler is attached here, before the first DownloadStringAsync is
            // issued at the end of a tick, so each pull's result is delivered to
            // OnRelayPullCompleted.
            relayClient.DownloadStringCompleted += OnRelayPullCompleted;

            // Decouple fast 1ms TCP local polling from network relay pulling
            pollTimer = new System.Windows.Forms.Timer { Interval = 1 };
            // The Interval of 1 asks for ticks as fast as the message-based timer allows; the real
            // rate depends on the timer, so the 25- and 50-tick periods below are counts of ticks,
            // not fixed times. Each tick runs in a fixed order: registry sync, studio watchdog,
            // the HTTP accept loop, the cloud scan report, then the relay pull.
            pollTimer.Tick += (_, __) =>
            {
                // ── PERIODIC REGISTRY SYNC & DISCOVERY TIMERS ──
                frameTickCounter++;
                
                // Registry sync only every 50 ticks
                if (frameTickCounter % 50 == 0)
                {
                    // Runs when frameTickCounter reaches 50, 100, 150 and so on. Those counts are
                    // also multiples of 25, so on them the registry sync runs just before the
                    // watchdog check below.
                    SyncFromPluginRegistryIfChanged();
                }

                // ── AUDIO HOST LIFECYCLE WATCHDOG (every 25 ticks) ──
                if (frameTickCounter % 25 == 0)
                {
                    // The whole watchdog step sits in one try, so a failure while enumerating
                    // processes skips this check rather than escaping the tick handler and
                    // stopping the HTTP loop that follows.
                    try
                    {
                        // The studio counts as present when any process runs under either of the
                        // two names; GetProcessesByName matches the process name without its .exe
                        // extension.
                        bool studioRunning = System.Diagnostics.Process.GetProcessesByName("LiveArrangerStudio").Length > 0 ||
                                             System.Diagnostics.Process.GetProcessesByName("LiveArrangerStudio_Dev").Length > 0;

                        if (studioRunning)
                        {
                            // Seeing the studio once arms the watchdog, and the miss count is
                            // reset on every sighting, so only an unbroken run of misses can lead
                            // to exit.
                            sawMainStudioApp = true;
                            studioMissingChecks = 0;
                        }
                        else if (sawMainStudioApp)
                        {
                            // Misses count only after the studio has been seen at least once, so
                            // starting the host before the studio never triggers shutdown.
                            // Example: with checks at counts 25, 50, 75 and 100, a studio that
                            // disappeared just before count 25 is declared gone at count 100,
                            // after the fourth miss in a row.
                            studioMissingChecks++;
                            // 4 consecutive misses trigger exit
                            if (studioMissingChecks >= 4)
                            {
                                // Teardown runs in a fixed order shared with /shutdown-host: set
                                // allowProcessExit, kill the VST host processes, release the
                                // single-instance mutex, then exit.
                                allowProcessExit = true;
                                try
                                {
                                    // Kills every process under the VST host name, not only those
                                    // recorded in channelProcesses. Each Kill has its own try so
                                    // one failure does not stop the rest.
                                    foreach (var p in System.Diagnostics.Process.GetProcessesByName("LiveArrangerVstHost"))
                                    {
                                        try { p.Kill(); } catch { }
                                    }
                                }
                                catch { }
                                // The mutex is released before Environment.Exit; ReleaseMutex
                                // throws when the calling thread does not own the mutex, and that
                                // throw is swallowed so the exit still happens.
                                try { if (singleInstanceMutex != null) singleInstanceMutex.ReleaseMutex(); } catch { }
                                // Environment.Exit ends the process here, so nothing later in this
                                // tick runs.
                                System.Environment.Exit(0);
                            }
                        }
                    }
                    catch { }
                }

                // One try wraps the whole accept loop. Any exception while handling a request,
                // including a read timeout, ends the loop for this tick and leaves further queued
                // connections for the next tick, while the using blocks still dispose the failing
                // socket.
                try
                {
                    // Pending() tells whether a connection is already queued, so AcceptTcpClient
                    // below returns at once. The loop drains every queued connection, then returns
                    // to the rest of the tick.
                    while (tcpListener != null && tcpListener.Pending())
                    {
                        var client = tcpListener.AcceptTcpClient();
                        // Each connection serves one request and is closed when the using block
                        // ends, which matches the Connection: close header on every reply written
                        // below.
                        using (client)
                        using (var ns = client.GetStream())
                        {
                            // The 250 ms read timeout bounds how long a silent client can hold the
                            // tick: Read then throws, the outer catch takes it, and the connection
                            // closes without a reply.
                            ns.ReadTimeout = 250;
                            var ms = new System.IO.MemoryStream();
                            // The head must fit in this 64 KB buffer: the loop below stops once
                            // the buffer is full even if no blank line was seen. This also caps
                            // the length of the request line, so large payloads must travel in a
                            // POST body rather than in the query string.
                            var tmp = new byte[65536];
                            // n counts the bytes now in tmp. A return of 0 means the client closed
                            // without sending anything, and such a connection is closed with no
                            // reply.
                            int n = ns.Read(tmp, 0, tmp.Length);
                            // The head may come in more than one read: read on until its blank line.
                            while (n > 0 && n < tmp.Length && System.Text.Encoding.ASCII.GetString(tmp, 0, n).IndexOf("\r\n\r\n") < 0) { int more = ns.Read(tmp, n, tmp.Length - n); if (more <= 0) break; n += more; }
                            // Everything below handles a connection that sent at least one byte.
                            if (n > 0)
                            {
                                    // ms gathers the full request: the bytes already read go in
                                    // first, followed by any extra body bytes read below.
                                    ms.Write(tmp, 0, n);
                                    // Decoding as ASCII gives one char per byte, so the string
                                    // index of the blank line equals its byte offset in tmp; the
                                    // body arithmetic below depends on that.
                                    string partial = System.Text.Encoding.ASCII.GetString(tmp, 0, n);
                                    int sepIdx = partial.IndexOf("\r\n\r\n");
                                    // Only a POST whose head arrived complete reads body bytes
                                    // beyond the first buffer; every other method is handled with
                                    // just what came in the first reads.
                                    if (sepIdx >= 0 && partial.StartsWith("POST ", StringComparison.OrdinalIgnoreCase))
                                    {
                                        // contentLength stays 0 when the header is absent, lies
                                        // past the head or fails to parse, and in each of those
                                        // cases no further body is read.
                                        int contentLength = 0;
                                        // The search is case-insensitive and matches anywhere in
                                        // the text, so the clIdx < sepIdx test keeps a match that
                                        // lies inside the body from being used.
                                        int clIdx = partial.IndexOf("Content-Length:", StringComparison.OrdinalIgnoreCase);
                                        if (clIdx >= 0 && clIdx < sepIdx)
                                        {
                                            int lineEnd = partial.IndexOf("\r\n", clIdx);
                                            // lineEnd > clIdx holds when a CRLF follows the
                                            // header, which is always true inside a complete head
                                            // since the blank line itself starts with CRLF.
                                            if (lineEnd > clIdx)
                                            {
                                                // 15 is the length of Content-Length: including the
                                                // colon, so the value starts right after it.
                                                // Example: Content-Length: 120 followed by CRLF
                                                // yields " 120", trimmed and parsed to 120.
                                                int.TryParse(partial.Substring(clIdx + 15, lineEnd - (clIdx + 15)).Trim(), out contentLength);
                                            }
                                        }
                                        // Body bytes that already came in with the head. Example:
                                        // n = 300 with the blank line at index 176 gives 300 - 180
                                        // = 120 body bytes in hand; with Content-Length 500 the
                                        // loop below reads 380 more.
                                        int bytesRead = n - (sepIdx + 4);
                                        while (bytesRead < contentLength)
                                        {
                                            // Each read lands at the start of tmp; the head is
                                            // already copied into ms, so reusing the buffer loses
                                            // nothing. Math.Min caps every read at both the buffer
                                            // size and the bytes still owed.
                                            int nn = ns.Read(tmp, 0, Math.Min(tmp.Length, contentLength - bytesRead));
                                            // A zero or negative read means the client closed
                                            // early; the request is then handled with whatever
                                            // body arrived.
                                            if (nn <= 0) break;
                                            ms.Write(tmp, 0, nn);
                                            bytesRead += nn;
                                        }
                                    }
                                    // req now holds the whole request as bytes, head plus body.
                                    byte[] req = ms.ToArray();
                                // q holds one double-quote character and is used throughout to
                                // build JSON text by concatenation.
                                string q = '"'.ToString();
                                // The whole request is decoded again, this time as UTF-8, so
                                // non-ASCII characters in paths or JSON bodies survive into
                                // bodyText and urlPath.
                                string reqFull = Encoding.UTF8.GetString(req, 0, req.Length);
                                // The request line is the text before the first CR or LF. Example:
                                // GET /scan HTTP/1.1.
                                string methodLine = reqFull.Split(new[] { '\r', '\n' })[0];
                                string bodyText = "";
                                int hdrEnd = reqFull.IndexOf("\r\n\r\n");
                                // bodyText is everything after the blank line in the UTF-8 text;
                                // it stays empty for a GET and for a head with nothing after it.
                                if (hdrEnd >= 0 && hdrEnd + 4 < reqFull.Length) bodyText = reqFull.Substring(hdrEnd + 4);
                                // Splitting the request line on spaces gives method, target and
                                // version in that order.
                                string[] reqParts = methodLine.Split(' ');
                                string method = reqParts.Length > 0 ? reqParts[0] : "GET";
                                // urlPath keeps the query string, which ExtractQueryParam reads
                                // later, and each branch below matches on its prefix. A missing
                                // target falls back to the root path, and a missing method to GET.
                                string urlPath = reqParts.Length > 1 ? reqParts[1] : "/";
                                // Default reply for any branch that does not set its own,
                                // including a path that no branch matches.
                                string resp = "{" + q + "ok" + q + ":true}";

                                // A browser names the calling page in Origin: only the web app's pages
                                // (on this machine, or on the relay's site) may drive the host.
                                string headText = hdrEnd >= 0 ? reqFull.Substring(0, hdrEnd) : reqFull;
                                // The pattern requires a CRLF before Origin, so it only matches a
                                // header line after the request line, case-insensitively; without
                                // that header origin stays empty.
                                string origin = Regex.Match(headText, @"\r\nOrigin:[ \t]*([^\r\n]*)", RegexOptions.IgnoreCase).Groups[1].Value.Trim();
                                // The relay base URL without a trailing slash is the form compared
                                // against Origin, which browsers send as scheme, host and port
                                // with no trailing slash.
                                string relayOrigin = relayBaseUrl.TrimEnd('/');
                                Uri originUri;
                                if (origin.Length > 0 && !(Uri.TryCreate(origin, UriKind.Absolute, out originUri) && originUri.IsLoopback) &&
                                    origin != relayOrigin && origin != relayOrigin.Replace("ais-dev-", "ais-pre-") && origin != relayOrigin.Replace("ais-pre-", "ais-dev-"))
                                {
                                    // The refusal has an empty body and no CORS header, so a page
                                    // script sees only a failed request.
                                    byte[] denyB = Encoding.ASCII.GetBytes("HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                                    ns.Write(denyB, 0, denyB.Length);
                                    ns.Flush();
                                    // continue moves to the next queued connection; leaving the
                                    // using blocks disposes this client first.
                                    continue;
                                }
                                // The caller's own Origin is echoed back with Vary: Origin, so
                                // each accepted page can read its replies; a request without
                                // Origin gets no CORS header at all.
                                string corsOrigin = origin.Length > 0 ? "Access-Control-Allow-Origin: " + origin + "\r\nVary: Origin\r\n" : "";

                                if (method == "OPTIONS")
                                {
                                    // Preflight answer: no handler runs. It allows the three
                                    // methods this server handles, any request header, and access
                                    // from a page to this private-network address; Max-Age 86400
                                    // seconds lets the browser reuse the answer for 24 hours.
                                    string prefl = "HTTP/1.1 204 No Content\r\n" + corsOrigin + "Access-Control-Allow-Methods: GET, POST, OPTIONS\r\nAccess-Control-Allow-Headers: *\r\nAccess-Control-Allow-Private-Network: true\r\nAccess-Control-Max-Age: 86400\r\nContent-Length: 0\r\nConnection: close\r\n\r\n";
                                    // The preflight text is plain ASCII, so this encoding gives
                                    // exactly one byte per character.
                                    byte[] preflB = Encoding.ASCII.GetBytes(prefl);
                                    ns.Write(preflB, 0, preflB.Length);
                                    ns.Flush();
                                    continue;
                                }

                                // Branches match by prefix in this order and the first match wins,
                                // so a path that extends a shorter one must sit above it, as
                                // /open-vst-with-state does above /open.
                                if (urlPath.StartsWith("/poll-live-midi"))
                                {
                                    // EnsureHardwareMidiOpen is called on every poll, before the
                                    // queue is read.
                                    WinMmMidiGrabber.EnsureHardwareMidiOpen();
                                    var sbMidi = new StringBuilder();
                                    // The reply carries the open-port count and the running
                                    // hardware event total alongside the batch of events.
                                    sbMidi.Append("{" + q + "ok" + q + ":true," + q + "openPorts" + q + ":" + WinMmMidiGrabber.OpenPortNames.Count + "," + q + "totalHwEvents" + q + ":" + WinMmMidiGrabber.TotalHwEventsReceived + "," + q + "events" + q + ":[");
                                    int cnt = 0;
                                    WinMmMidiGrabber.HwMidiEvent ev;
                                    // At most 64 events leave the queue per poll; the rest stay
                                    // queued for later requests. Example: 150 queued events come
                                    // back as 64, 64, then 22 over three polls.
                                    while (cnt < 64 && WinMmMidiGrabber.LiveHwMidiEvents.TryDequeue(out ev))
                                    {
                                        // The comma goes before every event but the first, keeping
                                        // the array valid however many events were dequeued.
                                        if (cnt > 0) sbMidi.Append(",");
                                        // Booleans are written as the literals true and false
                                        // because concatenating a bool would give True or False,
                                        // which JSON does not accept.
                                        sbMidi.Append("{" + q + "pitch" + q + ":" + ev.pitch + "," + q + "vel" + q + ":" + ev.vel + "," + q + "isNoteOn" + q + ":" + (ev.isNoteOn ? "true" : "false") + "," + q + "channel" + q + ":" + ev.channel + "," + q + "ccNum" + q + ":" + ev.ccNum + "," + q + "ccVal" + q + ":" + ev.ccVal + "," + q + "isCc" + q + ":" + (ev.isCc ? "true" : "false") + "}");
                                        cnt++;
                                    }
                                    sbMidi.Append("]}");
                                    resp = sbMidi.ToString();
                                }
                                else if (urlPath.StartsWith("/scan"))
                                {
                                    var sb = new StringBuilder();
                                    sb.Append("{" + q + "ok" + q + ":true," + q + "plugins" + q + ":[");
                                    // Lists every entry of plugins in list order, with name, file
                                    // path and format.
                                    for (int i = 0; i < plugins.Count; i++)
                                    {
                                        if (i > 0) sb.Append(",");
                                        // Backslashes are doubled so Windows paths form valid JSON
                                        // string content. Example: C:\VST\Synth.dll is written as
                                        // C:\\VST\\Synth.dll.
                                        string nm = plugins[i].Name.Replace("\\", "\\\\");
                                        string fp = plugins[i].FilePath.Replace("\\", "\\\\");
                                        sb.Append("{" + q + "name" + q + ":" + q + nm + q + "," + q + "filePath" + q + ":" + q + fp + q + "," + q + "format" + q + ":" + q + plugins[i].Format + q + "}");
                                    }
                                    sb.Append("]}");
                                    resp = sb.ToString();
                                }
                                else if (urlPath.StartsWith("/vst-live-status"))
                                {
                                    try {
                                        // Status covers only the two fixed channel keys RIGHT1 and
                                        // RIGHT2, in that order, whether or not a plugin is open
                                        // on them.
                                        string[] chs = new string[] { "RIGHT1", "RIGHT2" };
                                        var sb = new StringBuilder();
                                        sb.Append("{" + q + "ok" + q + ":true," + q + "channels" + q + ":{");
                                        for (int c = 0; c < chs.Length; c++)
                                        {
                                            string ch = chs[c];
                                            if (c > 0) sb.Append(",");
                                            string pName = "";
                                            // pName stays null when no plugin title is recorded
                                            // for the channel; the later uses check it or replace
                                            // it with an empty string.
                                            channelOpenedPluginTitles.TryGetValue(ch, out pName);
                                            
                                            // A channel counts as running only when its process
                                            // entry exists and the process has not exited.
                                            bool run = channelProcesses.TryGetValue(ch, out Process p) && p != null && !p.HasExited;

                                            // pr is the preset name; it stays empty for a channel
                                            // that is not running, and each later source is tried
                                            // only while it is still empty.
                                            string pr = "";
                                            if (run)
                                            {
                                                DateTime launchTime = DateTime.MinValue;
                                                // launchTime stays DateTime.MinValue when no launch
                                                // was recorded, which the freshness tests below
                                                // treat as accepting any file.
                                                channelLaunchTimes.TryGetValue(ch, out launchTime);
                                                // The live state file is named per channel inside
                                                // appDir, e.g. vst_live_state_RIGHT1.bin.
                                                string stateFilePath = System.IO.Path.Combine(appDir, "vst_live_state_" + ch + ".bin");
                                                // A state file is fresh when it exists and was last
                                                // written no earlier than 500 ms before the launch,
                                                // so a file left over from an earlier session is
                                                // ignored. Example: written 300 ms before launch
                                                // counts; written 600 ms before does not. The stored
                                                // launch time is compared with a UTC write time, so
                                                // it has to be in UTC for this window to hold.
                                                bool isStateFileFresh = System.IO.File.Exists(stateFilePath) &&
                                                                        (launchTime == DateTime.MinValue || System.IO.File.GetLastWriteTimeUtc(stateFilePath) >= launchTime.AddMilliseconds(-500));

                                                // 1st Choice: preset read from the binary live state file
                                                if (isStateFileFresh)
                                                {
                                                    // First source: the preset is read out of the binary
                                                    // state file, with the plugin title passed along for
                                                    // validation.
                                                    pr = VstPresetExtractor.ExtractFromLiveStateFile(stateFilePath, pName);
                                                }

                                                // 2nd Choice: File-based heartbeat preset txt
                                                if (string.IsNullOrEmpty(pr))
                                                {
                                                    try
                                                    {
                                                        // The per-channel text file, e.g.
                                                        // vst_live_preset_RIGHT1.txt, is read only when it
                                                        // passes the same 500 ms freshness test against the
                                                        // launch time.
                                                        string heartbeatFile = System.IO.Path.Combine(appDir, "vst_live_preset_" + ch + ".txt");
                                                        if (System.IO.File.Exists(heartbeatFile))
                                                        {
                                                            if (launchTime == DateTime.MinValue || System.IO.File.GetLastWriteTimeUtc(heartbeatFile) >= launchTime.AddMilliseconds(-500))
                                                            {
                                                                string textFile = System.IO.File.ReadAllText(heartbeatFile, System.Text.Encoding.UTF8);
                                                                // CleanAndValidate gets the raw file text and the
                                                                // plugin title; an empty result leaves pr empty so
                                                                // the next source is tried.
                                                                pr = VstPresetExtractor.CleanAndValidate(textFile, pName);
                                                            }
                                                        }
                                                    }
                                                    catch { }
                                                }

                                                // 3rd Choice: Window -> Title parsing wildcard parser
                                                if (string.IsNullOrEmpty(pr))
                                                {
                                                    try
                                                    {
                                                        // Refresh discards the cached process data, so
                                                        // MainWindowTitle reflects the window's current
                                                        // title rather than one read on an earlier poll.
                                                        p.Refresh();
                                                        string titleText = p.MainWindowTitle ?? "";
                                                        // The preset is everything after the first " - " in
                                                        // the window title. Example: Synth - Warm Pad gives
                                                        // Warm Pad.
                                                        int dashIdx = titleText.IndexOf(" - ");
                                                        // dashIdx > 0 rejects a title that starts with the
                                                        // separator, and the length test rejects one that
                                                        // ends with it, so rawPresetName is never empty.
                                                        if (dashIdx > 0 && dashIdx + 3 < titleText.Length)
                                                        {
                                                            string rawPresetName = titleText.Substring(dashIdx + 3);
                                                            string cleanedPatchName = VstPresetExtractor.CleanAndValidate(rawPresetName, pName);
                                                            // An empty cleaned name is discarded, leaving pr
                                                            // empty for the next source.
                                                            if (!string.IsNullOrEmpty(cleanedPatchName)) pr = cleanedPatchName;
                                                        }
                                                    }
                                                    catch { }
                                                }

                                                // 4th Choice: Wildcard history parsing for Nexus
                                                if (string.IsNullOrEmpty(pr) && pName != null && pName.IndexOf("Nexus", StringComparison.OrdinalIgnoreCase) >= 0)
                                                {
                                                    // The next two sources apply only to a plugin whose
                                                    // title contains the name tested above, and only
                                                    // while its state file is fresh; both read files at
                                                    // fixed paths under the public documents folder.
                                                    if (isStateFileFresh)
                                                    {
                                                        try
                                                        {
                                                            string csv = @"C:\Users\Public\Documents\reFX\User Content\nexus\history.csv";
                                                            // The history file is used only when a launch time
                                                            // is known, since with DateTime.MinValue any history
                                                            // file would pass the date test.
                                                            if (System.IO.File.Exists(csv) && launchTime > DateTime.MinValue)
                                                            {
                                                                DateTime history = System.IO.File.GetLastWriteTimeUtc(csv);
                                                                // The history file must have been written no earlier
                                                                // than 1 s before the launch, so an entry list left
                                                                // from before this launch is not used.
                                                                if (history >= launchTime.AddSeconds(-1))
                                                                {
                                                                    string[] arr = System.IO.File.ReadAllLines(csv, System.Text.Encoding.UTF8);
                                                                    if (arr != null && arr.Length > 0)
                                                                    {
                                                                        // Walks from the last line upward, so the most
                                                                        // recent entry that validates wins.
                                                                        for (int k = arr.Length - 1; k >= 0; k--)
                                                                        {
                                                                            string ln = arr[k].Trim();
                                                                            if (string.IsNullOrEmpty(ln)) continue;
                                                                            // Each useful line starts with a quoted field, and
                                                                            // the first quote followed by a comma marks its end.
                                                                            // Example: in "Presets/Leads/Big Saw",3 the
                                                                            // quote-comma sits at index 22.
                                                                            int firstComma = ln.IndexOf('"' + ",");
                                                                            // An index of 1 or less means the quoted field is
                                                                            // missing or empty, so the line is skipped.
                                                                            if (firstComma > 1)
                                                                            {
                                                                                // Takes the field without its quotes; in the example
                                                                                // above, Substring(1, 21) gives Presets/Leads/Big
                                                                                // Saw.
                                                                                string raw = ln.Substring(1, firstComma - 1);
                                                                                int slashIdx = raw.LastIndexOf('/');
                                                                                // Only the last path segment is kept, splitting on
                                                                                // either slash style, so the example becomes Big
                                                                                // Saw.
                                                                                if (slashIdx >= 0) raw = raw.Substring(slashIdx + 1);
                                                                                int backslashIdx = raw.LastIndexOf('\\');
                                                                                if (backslashIdx >= 0) raw = raw.Substring(backslashIdx + 1);

                                                                                // The first line whose name passes CleanAndValidate
                                                                                // sets pr and ends the walk.
                                                                                string good = VstPresetExtractor.CleanAndValidate(raw, pName);
                                                                                if (!string.IsNullOrEmpty(good))
                                                                                {
                                                                                    pr = good;
                                                                                    break;
                                                                                }
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }

                                                            // 5th Choice: Fallback wildcard parsing for Nexus preferences.json
                                                            if (string.IsNullOrEmpty(pr))
                                                            {
                                                                // Fallback source: the preferences file at a fixed
                                                                // path, read only when the history file gave
                                                                // nothing.
                                                                string prefJson = @"C:\Users\Public\Documents\reFX\User Content\nexus\preferences.json";
                                                                if (System.IO.File.Exists(prefJson))
                                                                {
                                                                    string txt = System.IO.File.ReadAllText(prefJson, System.Text.Encoding.UTF8);
                                                                    // The pattern takes the string value of
                                                                    // defaultPreset, stopping at a quote, backslash or
                                                                    // line break, so a value holding any of those does
                                                                    // not match.
                                                                    System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(txt, "\"defaultPreset\"\\s*:\\s*\"([^\"\\\\\\r\\n]*)\"");
                                                                    // A match that is empty after trimming is ignored.
                                                                    if (m.Success && !string.IsNullOrEmpty(m.Groups[1].Value.Trim()))
                                                                    {
                                                                        // As with the history entry, only the last path
                                                                        // segment is kept before validation.
                                                                        string pRaw = m.Groups[1].Value.Trim();
                                                                        int s1 = pRaw.LastIndexOf('/');
                                                                        if (s1 >= 0) pRaw = pRaw.Substring(s1 + 1);
                                                                        int s2 = pRaw.LastIndexOf('\\');
                                                                        if (s2 >= 0) pRaw = pRaw.Substring(s2 + 1);
                                                                        pRaw = VstPresetExtractor.CleanAndValidate(pRaw, pName);
                                                                        if (!string.IsNullOrEmpty(pRaw)) pr = pRaw;
                                                                    }
                                                                }

                                                                // When neither file gives a name for this plugin,
                                                                // the fixed name Saw Init is reported rather than
                                                                // leaving the field empty.
                                                                if (string.IsNullOrEmpty(pr))
                                                                    pr = "Saw Init";
                                                            }
                                                        }
                                                        catch { }
                                                    }
                                                }

                                                // FINAL FALLBACK
                                                if (string.IsNullOrEmpty(pr))
                                                {
                                                    // A running channel with a fresh state file but no
                                                    // name from any source reports Init; a stale or
                                                    // missing state file leaves the preset empty.
                                                    if (isStateFileFresh)
                                                    {
                                                        pr = "Init";
                                                    }
                                                }
                                            }

                                            // Plugin and preset names go through EscapeJson, with
                                            // null turned into an empty string. The channel key is
                                            // written as is, since it comes from the fixed list
                                            // above.
                                            sb.Append(q + ch + q + ":{" + q + "running" + q + ":" + (run ? "true" : "false") + "," + q + "pluginName" + q + ":" + q + EscapeJson(pName ?? "") + q + "," + q + "presetName" + q + ":" + q + EscapeJson(pr ?? "") + q + "}");
                                        }
                                        sb.Append("}}");
                                        resp = sb.ToString();
                                    } catch (Exception ex) {
                                        // Any exception during the status pass replaces the whole
                                        // reply with ok:false and the message, so channel data
                                        // gathered so far is dropped.
                                        resp = "{" + q + "ok" + q + ":false," + q + "error" + q + ":" + q + EscapeJson(ex.Message) + q + "}";
                                    }
                                }
                                else if (urlPath.StartsWith("/capture-vst-states"))
                                {
                                    try {
                                        // Capture covers the same two fixed channel keys as the
                                        // status route.
                                        string[] chs = new string[] { "RIGHT1", "RIGHT2" };
                                        foreach (string ch in chs)
                                        {
                                            if (channelProcesses.TryGetValue(ch, out Process p) && p != null && !p.HasExited)
                                            {
                                                // Only channels with a live process get the fixed
                                                // three-byte message through their MIDI pipe; a
                                                // stopped channel gets nothing, yet its existing
                                                // state file can still be reported below.
                                                WinVstMidiInjector.SendMidiToChannelPipe(ch, new byte[] { 0xF0, 0x7D, 0x01 });
                                            }
                                        }
                                        // A fixed 110 ms pause sits between sending the messages
                                        // and reading the state files. Thread.Sleep blocks this
                                        // thread, so the tick and every queued request wait too.
                                        System.Threading.Thread.Sleep(110);

                                        var sb = new StringBuilder();
                                        sb.Append("{" + q + "ok" + q + ":true," + q + "states" + q + ":{");
                                        bool first = true;
                                        foreach (string ch in chs)
                                        {
                                            // Both files are read from appDir under the
                                            // channel-specific names that /vst-live-status also
                                            // uses.
                                            string statePath = System.IO.Path.Combine(appDir, "vst_live_state_" + ch + ".bin");
                                            string presetFile = System.IO.Path.Combine(appDir, "vst_live_preset_" + ch + ".txt");
                                            // Despite its name, pName here holds the preset text
                                            // from the channel's text file and is reported as
                                            // presetName; the plugin title comes from
                                            // catalogPlugName.
                                            string pName = "";
                                            try
                                            {
                                                if (System.IO.File.Exists(presetFile))
                                                {
                                                    // The preset file is read whole and trimmed; a read
                                                    // error leaves the preset name empty.
                                                    pName = System.IO.File.ReadAllText(presetFile, System.Text.Encoding.UTF8).Trim();
                                                }
                                            }
                                            catch { }
                                            string filePath = "";
                                            string catalogPlugName = "";
                                            // filePath and catalogPlugName stay null when no
                                            // plugin was opened on the channel; the output
                                            // replaces null with an empty string.
                                            channelOpenedPluginPaths.TryGetValue(ch, out filePath);
                                            channelOpenedPluginTitles.TryGetValue(ch, out catalogPlugName);
                                            bool isRunning = channelProcesses.TryGetValue(ch, out Process procInfo) && procInfo != null && !procInfo.HasExited;

                                            // A channel is reported when its state file exists and
                                            // either its process runs or a plugin path is still
                                            // recorded for it, so the last state of a closed
                                            // plugin can still be captured.
                                            if (System.IO.File.Exists(statePath) && (isRunning || !string.IsNullOrEmpty(filePath)))
                                            {
                                                byte[] data = System.IO.File.ReadAllBytes(statePath);
                                                // An empty state file leaves the channel out of the
                                                // reply entirely.
                                                if (data != null && data.Length > 0)
                                                {
                                                    // The first flag puts commas only between entries,
                                                    // since channels can be skipped.
                                                    if (!first) sb.Append(",");
                                                    first = false;
                                                    // The state file's raw bytes go out as base64, the
                                                    // same encoding /open-vst-with-state decodes from
                                                    // its body when restoring a channel.
                                                    sb.Append(q + ch + q + ":{" +
                                                               q + "filePath" + q + ":" + q + EscapeJson(filePath ?? "") + q + "," +
                                                               q + "pluginName" + q + ":" + q + EscapeJson(catalogPlugName ?? "") + q + "," +
                                                               q + "presetName" + q + ":" + q + EscapeJson(pName ?? "") + q + "," +
                                                               q + "running" + q + ":" + (isRunning ? "true" : "false") + "," +
                                                               q + "stateBase64" + q + ":" + q + Convert.ToBase64String(data) + q + "}");
                                                }
                                            }
                                        }
                                        sb.Append("}}");
                                        resp = sb.ToString();
                                    } catch (Exception ex) {
                                        // Any exception replaces the reply with ok:false and the
                                        // message.
                                        resp = "{" + q + "ok" + q + ":false," + q + "error" + q + ":" + q + EscapeJson(ex.Message) + q + "}";
                                    }
                                }
                                else if (urlPath.StartsWith("/open-vst-with-state"))
                                {
                                    // Open VST with immediate state restoration in plugin
                                    string pFile = ExtractQueryParam(urlPath, "file");
                                    // pFile and pName come from the query string and go unchanged
                                    // to OpenVstPlugin.
                                    string pName = ExtractQueryParam(urlPath, "name");
                                    string ch = ExtractQueryParam(urlPath, "ch");
                                    // The channel defaults to RIGHT1 when absent.
                                    if (string.IsNullOrEmpty(ch)) ch = "RIGHT1";
                                    // Upper-casing makes ch=right2 select RIGHT2, and the restore
                                    // file names below use the upper-case key.
                                    ch = ch.ToUpperInvariant();
                                    string splitParam = ExtractQueryParam(urlPath, "split");
                                    // A non-numeric split is ignored and the current split point
                                    // is kept.
                                    if (!string.IsNullOrEmpty(splitParam) && int.TryParse(splitParam, out int splitVal))
                                    {
                                        // The split point is clamped to 24..96. Example: split=10
                                        // gives 24, split=100 gives 96, split=60 stays 60.
                                        WinMmMidiGrabber.CurrentSplitMidi = Math.Max(24, Math.Min(96, splitVal));
                                        // Every split hook gets the new point together with the
                                        // current filter flag, before the config is saved.
                                        WinVstMidiInjector.UpdateAllSplitHooks(WinMmMidiGrabber.SplitFilterEnabled, WinMmMidiGrabber.CurrentSplitMidi);
                                        SavePersistentAudioMidiConfig();
                                    }
                                    // The state comes from the POST body when one is present, else
                                    // from the stateB64 query value; only the body can carry a
                                    // state larger than the 64 KB head buffer allows.
                                    string stateB64 = !string.IsNullOrEmpty(bodyText) ? bodyText.Trim() : ExtractQueryParam(urlPath, "stateB64");
                                    string stateFile = "";
                                    if (!string.IsNullOrEmpty(stateB64))
                                    {
                                        try
                                        {
                                            // Invalid base64 throws into the catch below and
                                            // leaves stateFile empty, so the plugin opens without
                                            // a restore file.
                                            byte[] binData = Convert.FromBase64String(stateB64);
                                            // An empty decoded state is treated like no state at
                                            // all.
                                            if (binData != null && binData.Length > 0)
                                            {
                                                stateFile = System.IO.Path.Combine(appDir, "vst_restore_state_" + ch + ".bin");
                                                // The restore file is per channel, e.g.
                                                // vst_restore_state_RIGHT1.bin, and its path is
                                                // handed to OpenVstPlugin.
                                                System.IO.File.WriteAllBytes(stateFile, binData);
                                                // Also immediately overwrite live state file so state maps actively!
                                                string liveStateFile = System.IO.Path.Combine(appDir, "vst_live_state_" + ch + ".bin");
                                                // The same bytes overwrite the live state file, so
                                                // /vst-live-status and /capture-vst-states see the
                                                // restored state before the plugin writes its own.
                                                System.IO.File.WriteAllBytes(liveStateFile, binData);
                                            }
                                        }
                                        catch { }
                                    }
                                    // OpenVstPlugin gets the restore file path, or an empty string
                                    // when no usable state arrived.
                                    OpenVstPlugin(pFile, pName, ch, stateFile);
                                    // The reply confirms the resolved channel key, so a caller
                                    // that sent no ch learns that RIGHT1 was used.
                                    resp = "{" + q + "ok" + q + ":true," + q + "channel" + q + ":" + q + EscapeJson(ch) + q + "}";
                                }
                                else if (urlPath.StartsWith("/open"))
                                {
                                    string pFile = ExtractQueryParam(urlPath, "file");
                                    string pName = ExtractQueryParam(urlPath, "name");
                                    // Unlike the state variant, the channel goes to OpenVstPlugin
                                    // as given, with no default and no upper-casing.
                                    string ch = ExtractQueryParam(urlPath, "ch");
                                    string splitParam = ExtractQueryParam(urlPath, "split");
                                    // The split handling here is the same as in
                                    // /open-vst-with-state: a non-numeric value is ignored.
                                    if (!string.IsNullOrEmpty(splitParam) && int.TryParse(splitParam, out int splitVal))
                                    {
                                        // Same 24..96 clamp as the other split setters.
                                        WinMmMidiGrabber.CurrentSplitMidi = Math.Max(24, Math.Min(96, splitVal));
                                        WinVstMidiInjector.UpdateAllSplitHooks(WinMmMidiGrabber.SplitFilterEnabled, WinMmMidiGrabber.CurrentSplitMidi);
                                        SavePersistentAudioMidiConfig();
                                    }
                                    // No restore file is passed, and the reply is the default ok.
                                    OpenVstPlugin(pFile, pName, ch, "");
                                }
                                else if (urlPath.StartsWith("/close"))
                                {
                                    // Close command must be CHANNELIZED
                                    string ch = ExtractQueryParam(urlPath, "ch");
                                    // Only the channel named by ch is closed; the reply is the
                                    // default ok.
                                    CloseVstPluginForChannel(ch);
                                }
                                else if (urlPath.StartsWith("/audio-stream"))
                                {
                                    var sb = new System.Text.StringBuilder();
                                    // When no sample rate was saved, 44100 is reported; the
                                    // channel count is fixed at 2 in every item.
                                    int sr = savedSampleRate > 0 ? savedSampleRate : 44100;
                                    sb.Append("{" + q + "ok" + q + ":true," + q + "items" + q + ":[");
                                    bool first = true;
                                    // Iterates over a copy of channelProcesses, so the dictionary
                                    // can change while PCM is being read without breaking the
                                    // enumeration.
                                    foreach (var kvp in new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, System.Diagnostics.Process>>(channelProcesses))
                                    {
                                        // Exited or missing processes are skipped and produce no
                                        // item.
                                        if (kvp.Value != null && !kvp.Value.HasExited)
                                        {
                                            // The reader keyed by channel name is tried first;
                                            // only a null result falls back to the reader that
                                            // takes the process.
                                            byte[] pcm = WinVstMidiInjector.ReadJucePcmChunk(kvp.Key) ?? WinVstMidiInjector.ReadCapturedPcmChunk(kvp.Value);
                                            // A null or empty chunk leaves the channel out of
                                            // items.
                                            if (pcm != null && pcm.Length > 0)
                                            {
                                                if (!first) sb.Append(",");
                                                first = false;
                                                // Each item carries the channel key, the PCM bytes
                                                // as base64, the sample rate and the fixed stereo
                                                // channel count.
                                                sb.Append("{" + q + "channelKey" + q + ":" + q + kvp.Key + q + "," + q + "pcmBase64" + q + ":" + q + Convert.ToBase64String(pcm) + q + "," + q + "sampleRate" + q + ":" + sr + "," + q + "channels" + q + ":2}");
                                            }
                                        }
                                    }
                                    sb.Append("]}");
                                    resp = sb.ToString();
                                }
                                else if (urlPath.StartsWith("/split"))
                                {
                                    string vMidi = ExtractQueryParam(urlPath, "midi");
                                    string vEnabled = ExtractQueryParam(urlPath, "enabled");
                                    if (!string.IsNullOrEmpty(vEnabled))
                                    {
                                        // enabled=0 or enabled=false in any letter case turns the
                                        // filter off, any other non-empty value turns it on, and
                                        // an absent value leaves it as it was.
                                        WinMmMidiGrabber.SplitFilterEnabled = (vEnabled != "0" && !vEnabled.Equals("false", StringComparison.OrdinalIgnoreCase));
                                    }
                                    if (!string.IsNullOrEmpty(vMidi) && int.TryParse(vMidi, out int midiVal))
                                    {
                                        // Same 24..96 clamp; a non-numeric midi value is ignored.
                                        WinMmMidiGrabber.CurrentSplitMidi = Math.Max(24, Math.Min(96, midiVal));
                                    }
                                    // The hooks, saved config, device selectors, banner and plugin
                                    // frame menus are refreshed even when neither parameter was
                                    // given, so a bare /split re-applies the current values.
                                    WinVstMidiInjector.UpdateAllSplitHooks(WinMmMidiGrabber.SplitFilterEnabled, WinMmMidiGrabber.CurrentSplitMidi);
                                    SavePersistentAudioMidiConfig();
                                    // These UI refresh calls run directly, since this handler
                                    // already runs on the thread that owns the form.
                                    PopulateAudioAndMidiSelectors();
                                    UpdateTopSplitLedBanner();
                                    RefreshAllOpenPluginFrameMenus();
                                    // Logs the resulting split point and filter state, not the raw
                                    // request values.
                                    Log("[SPLIT] Updated Left-Hand Split Point: MIDI <= " + WinMmMidiGrabber.CurrentSplitMidi + " (Filter=" + (WinMmMidiGrabber.SplitFilterEnabled ? "ON" : "OFF") + ").");
                                }
                                else if (urlPath.StartsWith("/show-host-monitor"))
                                {
                                    // BeginInvoke posts the work to the form's own message queue;
                                    // as this handler runs on that thread, the window appears only
                                    // after the tick returns, and the reply goes out first.
                                    BeginInvoke((Action)delegate
                                    {
                                        // allowFormVisible is set before Show so the form's
                                        // visibility rules see the new value during the call.
                                        allowFormVisible = true;
                                        ShowInTaskbar = true;
                                        Show();
                                        // A minimized window is restored to Normal before being
                                        // brought to the front.
                                        if (WindowState == FormWindowState.Minimized)
                                            WindowState = FormWindowState.Normal;
                                        BringToFront();
                                        Activate();
                                    });
                                    resp = "{" + q + "ok" + q + ":true}";
                                }
                                else if (urlPath.StartsWith("/hide-host-monitor"))
                                {
                                    // Same deferred pattern as the show route: the form hides
                                    // after the reply is sent.
                                    BeginInvoke((Action)delegate
                                    {
                                        // The flag is cleared and the taskbar button removed
                                        // together with Hide.
                                        allowFormVisible = false;
                                        ShowInTaskbar = false;
                                        Hide();
                                    });
                                    resp = "{" + q + "ok" + q + ":true}";
                                }
                                else if (urlPath.StartsWith("/shutdown-host"))
                                {
                                    // Shutdown follows the same order as the watchdog exit: flag,
                                    // kill every VST host process, release the mutex.
                                    allowProcessExit = true;
                                    try
                                    {
                                        foreach (var p in System.Diagnostics.Process.GetProcessesByName("LiveArrangerVstHost"))
                                        {
                                            try { p.Kill(); } catch { }
                                        }
                                    }
                                    catch { }
                                    try { if (singleInstanceMutex != null) singleInstanceMutex.ReleaseMutex(); } catch { }
                                    // The reply is written here rather than by the shared tail
                                    // because Environment.Exit below ends the process before the
                                    // tail would run.
                                    byte[] dataSd = Encoding.UTF8.GetBytes("{" + q + "ok" + q + ":true}");
                                    string whdrSd = "HTTP/1.1 200 OK\r\nContent-Type: application/json\r\n" + corsOrigin + "Content-Length: " + dataSd.Length + "\r\nConnection: close\r\n\r\n";
                                    // The header's string length serves as its byte count, which
                                    // matches because the header is plain ASCII.
                                    ns.Write(Encoding.ASCII.GetBytes(whdrSd), 0, whdrSd.Length);
                                    ns.Write(dataSd, 0, dataSd.Length);
                                    ns.Flush();
                                    // The process ends here with exit code 0; the using blocks are
                                    // not left normally.
                                    Environment.Exit(0);
                                }
                                else if (urlPath.StartsWith("/host-audio-midi-state"))
                                {
                                    // Device lists are queried fresh on each request rather than
                                    // cached.
                                    var waveouts = WinMmMidiGrabber.GetAllAudioOutputDevices();
                                    var midiins = WinMmMidiGrabber.GetMidiInDeviceNames();
                                    var sbState = new StringBuilder();
                                    sbState.Append("{" + q + "ok" + q + ":true,");
                                    // Saved settings are reported exactly as stored; they are the
                                    // same fields /apply-host-settings updates.
                                    sbState.Append(q + "currentWaveOut" + q + ":" + q + EscapeJson(savedWaveOutDevice) + q + ",");
                                    sbState.Append(q + "currentSampleRate" + q + ":" + savedSampleRate + ",");
                                    sbState.Append(q + "currentBufferSize" + q + ":" + savedBufferSize + ",");
                                    sbState.Append(q + "currentMidiIn" + q + ":" + q + EscapeJson(savedMidiInDevice) + q + ",");
                                    sbState.Append(q + "currentSplitMidi" + q + ":" + WinMmMidiGrabber.CurrentSplitMidi + ",");
                                    sbState.Append(q + "currentSplitEnabled" + q + ":" + (WinMmMidiGrabber.SplitFilterEnabled ? "true" : "false") + ",");
                                    sbState.Append(q + "currentMidiChannel" + q + ":" + WinMmMidiGrabber.CurrentMidiChannel + ",");
                                    sbState.Append(q + "pluginCount" + q + ":" + plugins.Count + ",");
                                    // The three lists follow as arrays of escaped strings, with
                                    // commas placed between items only.
                                    sbState.Append(q + "waveOutDevices" + q + ":[");
                                    for (int i = 0; i < waveouts.Count; i++)
                                    {
                                        if (i > 0) sbState.Append(",");
                                        sbState.Append(q + EscapeJson(waveouts[i]) + q);
                                    }
                                    sbState.Append("],");
                                    sbState.Append(q + "midiInDevices" + q + ":[");
                                    for (int i = 0; i < midiins.Count; i++)
                                    {
                                        if (i > 0) sbState.Append(",");
                                        sbState.Append(q + EscapeJson(midiins[i]) + q);
                                    }
                                    sbState.Append("],");
                                    sbState.Append(q + "vstDirs" + q + ":[");
                                    for (int i = 0; i < vstDirs.Count; i++)
                                    {
                                        if (i > 0) sbState.Append(",");
                                        sbState.Append(q + EscapeJson(vstDirs[i]) + q);
                                    }
                                    sbState.Append("]}");
                                    resp = sbState.ToString();
                                }
                                else if (urlPath.StartsWith("/apply-host-settings"))
                                {
                                    // Every setting is optional: an absent or empty parameter
                                    // leaves that setting untouched.
                                    string pDriver = ExtractQueryParam(urlPath, "driver");
                                    string pDevice = ExtractQueryParam(urlPath, "device");
                                    string pSr = ExtractQueryParam(urlPath, "sr");
                                    string pBuf = ExtractQueryParam(urlPath, "buf");
                                    string pMidiIn = ExtractQueryParam(urlPath, "midiIn");
                                    string pMidiCh = ExtractQueryParam(urlPath, "midiCh");
                                    string pSplit = ExtractQueryParam(urlPath, "split");
                                    string pSplitEnabled = ExtractQueryParam(urlPath, "splitEnabled");
                                    string pReverbType = ExtractQueryParam(urlPath, "reverbType");
                                    string pReverbLevel = ExtractQueryParam(urlPath, "reverbLevel");
                                    string pLimiter = ExtractQueryParam(urlPath, "limiter");
                                    string pAddVstDir = ExtractQueryParam(urlPath, "addVstDir");
                                    string pRemoveVstDir = ExtractQueryParam(urlPath, "removeVstDir");

                                    // changedAudio records whether the device, sample rate, buffer
                                    // size or MIDI input actually changed; only then are open VST
                                    // channels reloaded at the end.
                                    bool changedAudio = false;
                                    // The device list is fetched once and reused by both the
                                    // device and the driver matching below.
                                    var allWaveouts = WinMmMidiGrabber.GetAllAudioOutputDevices();

                                    if (!string.IsNullOrEmpty(pDevice))
                                    {
                                        string matchedDevice = "";
                                        foreach (var wo in allWaveouts)
                                        {
                                            // The first device whose name equals or contains the
                                            // request, case-insensitively, wins, so a short
                                            // fragment is enough. Example: device=speakers picks
                                            // the first entry whose name contains Speakers.
                                            if (wo.Equals(pDevice, StringComparison.OrdinalIgnoreCase) || wo.IndexOf(pDevice, StringComparison.OrdinalIgnoreCase) >= 0)
                                            {
                                                matchedDevice = wo;
                                                break;
                                            }
                                        }
                                        // A request that matches nothing, or matches the device
                                        // already saved, does not count as a change.
                                        if (!string.IsNullOrEmpty(matchedDevice) && matchedDevice != savedWaveOutDevice)
                                        {
                                            savedWaveOutDevice = matchedDevice;
                                            changedAudio = true;
                                        }
                                    }
                                    else if (!string.IsNullOrEmpty(pDriver))
                                    {
                                        // driver is looked at only when no device was named.
                                        // driver=ASIO switches to the first device whose name
                                        // starts with ASIO:, unless such a device is already
                                        // selected.
                                        if (pDriver.Equals("ASIO", StringComparison.OrdinalIgnoreCase))
                                        {
                                            if (string.IsNullOrEmpty(savedWaveOutDevice) || !savedWaveOutDevice.StartsWith("ASIO:", StringComparison.OrdinalIgnoreCase))
                                            {
                                                foreach (var wo in allWaveouts)
                                                {
                                                    if (wo.StartsWith("ASIO:", StringComparison.OrdinalIgnoreCase))
                                                    {
                                                        savedWaveOutDevice = wo;
                                                        changedAudio = true;
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                        else if (pDriver.Equals("WASAPI", StringComparison.OrdinalIgnoreCase))
                                        {
                                            // driver=WASAPI switches to the first device without
                                            // the ASIO: prefix, but only when the current device
                                            // has that prefix or none is set; any other driver
                                            // value changes nothing.
                                            if (string.IsNullOrEmpty(savedWaveOutDevice) || savedWaveOutDevice.StartsWith("ASIO:", StringComparison.OrdinalIgnoreCase))
                                            {
                                                foreach (var wo in allWaveouts)
                                                {
                                                    if (!wo.StartsWith("ASIO:", StringComparison.OrdinalIgnoreCase))
                                                    {
                                                        savedWaveOutDevice = wo;
                                                        changedAudio = true;
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                    }

                                    int newSr;
                                    // Rates outside 22050..192000, and values that are not
                                    // integers, are ignored rather than clamped. Example: sr=8000
                                    // leaves the rate as it was.
                                    if (!string.IsNullOrEmpty(pSr) && int.TryParse(pSr, out newSr) && newSr >= 22050 && newSr <= 192000)
                                    {
                                        if (newSr != savedSampleRate)
                                        {
                                            savedSampleRate = newSr;
                                            changedAudio = true;
                                        }
                                    }
                                    int newBuf;
                                    // Buffer sizes are accepted only within 64..4096, again
                                    // without clamping. Example: buf=32 is ignored.
                                    if (!string.IsNullOrEmpty(pBuf) && int.TryParse(pBuf, out newBuf) && newBuf >= 64 && newBuf <= 4096)
                                    {
                                        if (newBuf != savedBufferSize)
                                        {
                                            savedBufferSize = newBuf;
                                            changedAudio = true;
                                        }
                                    }

                                    if (!string.IsNullOrEmpty(pMidiIn))
                                    {
                                        var midiNames = WinMmMidiGrabber.GetMidiInDeviceNames();
                                        string finName = "";
                                        foreach (var mn in midiNames)
                                        {
                                            // Names match when either string contains the other,
                                            // case-insensitively, so both a fragment and a longer
                                            // label that includes the device name find the device.
                                            if (mn.Equals(pMidiIn, StringComparison.OrdinalIgnoreCase) || mn.IndexOf(pMidiIn, StringComparison.OrdinalIgnoreCase) >= 0 || pMidiIn.IndexOf(mn, StringComparison.OrdinalIgnoreCase) >= 0)
                                            {
                                                finName = mn;
                                                break;
                                            }
                                        }
                                        if (string.IsNullOrEmpty(finName) && midiNames.Count > 0)
                                        {
                                            // When nothing matched, the value all, or a value
                                            // containing the fixed Cyrillic label, selects the
                                            // first input device.
                                            if (pMidiIn == "all" || pMidiIn.IndexOf("Активна", StringComparison.OrdinalIgnoreCase) >= 0)
                                                finName = midiNames[0];
                                        }
                                        // A new input is saved and set as the grabber's hardware
                                        // input filter, and it counts as an audio change, so open
                                        // channels are reloaded.
                                        if (!string.IsNullOrEmpty(finName) && finName != savedMidiInDevice)
                                        {
                                            savedMidiInDevice = finName;
                                            WinMmMidiGrabber.SelectedHardwareMidiInFilter = savedMidiInDevice;
                                            changedAudio = true;
                                        }
                                    }

                                    int newCh;
                                    if (!string.IsNullOrEmpty(pMidiCh) && int.TryParse(pMidiCh, out newCh))
                                    {
                                        // The MIDI channel is clamped to 1..16. Example: midiCh=0
                                        // gives 1, midiCh=20 gives 16.
                                        WinMmMidiGrabber.CurrentMidiChannel = Math.Max(1, Math.Min(16, newCh));
                                    }

                                    int newSp;
                                    if (!string.IsNullOrEmpty(pSplit) && int.TryParse(pSplit, out newSp))
                                    {
                                        // Same 24..96 split clamp as the other routes.
                                        WinMmMidiGrabber.CurrentSplitMidi = Math.Max(24, Math.Min(96, newSp));
                                    }
                                    if (!string.IsNullOrEmpty(pSplitEnabled))
                                    {
                                        // Same 0/false rule as in /split: anything else non-empty
                                        // turns the filter on.
                                        WinMmMidiGrabber.SplitFilterEnabled = (pSplitEnabled != "0" && !pSplitEnabled.Equals("false", StringComparison.OrdinalIgnoreCase));
                                    }

                                    if (!string.IsNullOrEmpty(pReverbType))
                                    {
                                        // Reverb goes to the sampler pipe as SPACE|type|level; the
                                        // level defaults to 36 and is passed through as text
                                        // without a check. reverbLevel sent without reverbType
                                        // sends nothing.
                                        string lvl = !string.IsNullOrEmpty(pReverbLevel) ? pReverbLevel : "36";
                                        WinVstMidiInjector.SendToStyleSamplerPipe("SPACE|" + pReverbType + "|" + lvl);
                                    }

                                    if (!string.IsNullOrEmpty(pLimiter))
                                    {
                                        // The limiter value is normalised to 1 or 0 with the same
                                        // 0/false rule as the split flag.
                                        string lim = (pLimiter != "0" && !pLimiter.Equals("false", StringComparison.OrdinalIgnoreCase)) ? "1" : "0";
                                        WinVstMidiInjector.SendToStyleSamplerPipe("MASTER_LIMITER|" + lim);
                                    }

                                    bool changedDirs = false;
                                    if (!string.IsNullOrEmpty(pAddVstDir))
                                    {
                                        string trimmed = pAddVstDir.Trim();
                                        // A folder is added only if it exists on disk and is not
                                        // already listed by exact string match, so a different
                                        // letter case or a trailing slash adds a second entry for
                                        // the same folder.
                                        if (System.IO.Directory.Exists(trimmed))
                                        {
                                            if (!vstDirs.Contains(trimmed))
                                            {
                                                vstDirs.Add(trimmed);
                                                changedDirs = true;
                                            }
                                        }
                                    }
                                    if (!string.IsNullOrEmpty(pRemoveVstDir))
                                    {
                                        string trimmed = pRemoveVstDir.Trim();
                                        // Removal needs the exact stored string after trimming;
                                        // List.Remove returns whether anything was removed, and
                                        // only then is a rescan flagged.
                                        if (vstDirs.Remove(trimmed)) changedDirs = true;
                                    }

                                    // RELOAD IN REAL TIME
                                    WinVstMidiInjector.SendToStyleSamplerPipe("AUDIO_SETUP|" + savedSampleRate + "|" + savedBufferSize);
                                    // AUDIO_SETUP with the current rate and buffer was just sent
                                    // whether or not anything changed; the hooks, saved config and
                                    // UI refresh likewise run on every apply.
                                    WinVstMidiInjector.UpdateAllSplitHooks(WinMmMidiGrabber.SplitFilterEnabled, WinMmMidiGrabber.CurrentSplitMidi);
                                    SavePersistentAudioMidiConfig();
                                    PopulateAudioAndMidiSelectors();
                                    UpdateTopSplitLedBanner();
                                    RefreshAllOpenPluginFrameMenus();

                                    if (changedAudio)
                                    {
                                        // Only an actual change of device, rate, buffer or MIDI
                                        // input reloads open VST audio, so repeating the same
                                        // settings does not trigger a reload.
                                        ApplyAndReloadOpenVstAudio();
                                    }
                                    if (changedDirs)
                                    {
                                        // A forced rescan runs only when the folder list changed.
                                        ScanVstFolders(true);
                                    }

                                    Log("[AUTO-SYNC НАСТРОЙКИ] Audio=(" + savedWaveOutDevice + ", " + savedSampleRate + "Hz, Buf=" + savedBufferSize + ") | MIDI=(" + savedMidiInDevice + ") | Split=" + (WinMmMidiGrabber.SplitFilterEnabled ? ("<=" + WinMmMidiGrabber.CurrentSplitMidi + " БЛОК") : "ВЫКЛ"));

                                    // The reply echoes the settings as they stand after the
                                    // update, so the caller sees the clamped or unchanged values
                                    // rather than what it asked for.
                                    resp = "{" + q + "ok" + q + ":true," + 
                                           q + "waveOut" + q + ":" + q + EscapeJson(savedWaveOutDevice) + q + "," +
                                           q + "midiIn" + q + ":" + q + EscapeJson(savedMidiInDevice) + q + "," +
                                           q + "sr" + q + ":" + savedSampleRate + "," +
                                           q + "buf" + q + ":" + savedBufferSize + "," +
                                           q + "split" + q + ":" + WinMmMidiGrabber.CurrentSplitMidi + "}";
                                }
                                else if (urlPath.StartsWith("/scaler"))
                                {
                                    string smap = ExtractQueryParam(urlPath, "map");
                                    if (!string.IsNullOrEmpty(smap))
                                    {
                                        // The map text goes to every scaler table as received; an
                                        // absent map changes nothing, and the reply is the default
                                        // ok either way.
                                        WinVstMidiInjector.UpdateAllScalerTables(smap);
                                    }
                                }
                                else if (urlPath.StartsWith("/mixer"))
                                {
                                    string r1 = ExtractQueryParam(urlPath, "r1");
                                    string r2 = ExtractQueryParam(urlPath, "r2");
                                    string m = ExtractQueryParam(urlPath, "m");
                                    string bp1 = ExtractQueryParam(urlPath, "bp1");
                                    // r1, r2 and m carry the levels; bp1 and bp2 carry the
                                    // per-channel effect bypass flags.
                                    string bp2 = ExtractQueryParam(urlPath, "bp2");

                                    if (!string.IsNullOrEmpty(bp1))
                                    {
                                        // The bypass flag is changed under dspStateLock: the
                                        // channel's state is fetched or created, updated, and
                                        // stored back into channelDspStates before the lock is
                                        // released.
                                        lock (WinVstMidiInjector.dspStateLock)
                                        {
                                            var right1Dsp = WinVstMidiInjector.GetOrInitChannelDspState("RIGHT1");
                                            // Any non-zero value means bypassed. Example: bp1=0
                                            // gives 0, bp1=2 gives 1.
                                            right1Dsp.fxBypassed = (WinVstMidiInjector.ParseIntInv(bp1, 0) == 0 ? 0 : 1);
                                            WinVstMidiInjector.channelDspStates["RIGHT1"] = right1Dsp;
                                        }
                                        // The sync to channel memory runs after the lock is
                                        // released.
                                        WinVstMidiInjector.SyncSharedDspToChannelMemory("RIGHT1");
                                    }
                                    if (!string.IsNullOrEmpty(bp2))
                                    {
                                        lock (WinVstMidiInjector.dspStateLock)
                                        {
                                            var right2Dsp = WinVstMidiInjector.GetOrInitChannelDspState("RIGHT2");
                                            right2Dsp.fxBypassed = (WinVstMidiInjector.ParseIntInv(bp2, 0) == 0 ? 0 : 1);
                                            WinVstMidiInjector.channelDspStates["RIGHT2"] = right2Dsp;
                                        }
                                        WinVstMidiInjector.SyncSharedDspToChannelMemory("RIGHT2");
                                    }

                                    // The levels go out as one payload string; a missing r1 or r2
                                    // becomes an empty value, and MASTER is added only when m is
                                    // given. Example: r1=0.8 and r2=0.5 with no m give
                                    // RIGHT1=0.8;RIGHT2=0.5.
                                    ApplyMixerStatePayload("RIGHT1=" + r1 + ";RIGHT2=" + r2 + (!string.IsNullOrEmpty(m) ? ";MASTER=" + m : ""));
                                }
                                else if (urlPath.StartsWith("/midi"))
                                {
                                    string notes = ExtractQueryParam(urlPath, "notes");
                                    // The notes value is handed to ProcessMidiBatch as is; the
                                    // reply is the default ok.
                                    ProcessMidiBatch(notes);
                                }
                                else if (urlPath.StartsWith("/sampler"))
                                {
                                    string cmd = ExtractQueryParam(urlPath, "cmd");
                                    if (!string.IsNullOrEmpty(cmd))
                                    {
                                        // The command text reaches the sampler pipe exactly as
                                        // received; an empty cmd sends nothing.
                                        WinVstMidiInjector.SendToStyleSamplerPipe(cmd);
                                    }
                                }
                                else if (urlPath.StartsWith("/disk-config"))
                                {
                                    string cfgDir = GetWorkspacePath("Config");
                                    // The Config folder is created if missing before any file in
                                    // it is read or written.
                                    if (!System.IO.Directory.Exists(cfgDir)) System.IO.Directory.CreateDirectory(cfgDir);
                                    string cfgFile = System.IO.Path.Combine(cfgDir, "LiveArranger_MasterConfig.json");
                                    if (System.IO.File.Exists(cfgFile))
                                    {
                                        string jsonCfg = System.IO.File.ReadAllText(cfgFile, System.Text.Encoding.UTF8);
                                        // The stored file becomes the reply body unchanged, so
                                        // whatever the file holds is sent as the JSON reply.
                                        resp = jsonCfg;
                                    }
                                    else
                                    {
                                        // A missing master config answers ok with empty:true
                                        // rather than an error.
                                        resp = "{" + q + "ok" + q + ":true," + q + "empty" + q + ":true}";
                                    }
                                }
                                else if (urlPath.StartsWith("/read-config-file"))
                                {
                                    string cfgDir = GetWorkspacePath("Config");
                                    if (!System.IO.Directory.Exists(cfgDir)) System.IO.Directory.CreateDirectory(cfgDir);
                                    string fName = ExtractQueryParam(urlPath, "name");
                                    // The file name defaults to LiveArranger_Config.json when
                                    // absent.
                                    if (string.IsNullOrEmpty(fName)) fName = "LiveArranger_Config.json";
                                    // Each character that is invalid in a file name, both slashes
                                    // included, becomes an underscore, so the name is used as a
                                    // single file name inside Config. Example: ../x.json becomes
                                    // .._x.json.
                                    foreach (char c in System.IO.Path.GetInvalidFileNameChars()) fName = fName.Replace(c, '_');
                                    string fullPath = System.IO.Path.Combine(cfgDir, fName);
                                    if (System.IO.File.Exists(fullPath))
                                    {
                                        string jsonText = System.IO.File.ReadAllText(fullPath, System.Text.Encoding.UTF8);
                                        resp = jsonText;
                                    }
                                    else
                                    {
                                        // A missing file answers ok with empty:true, the same as
                                        // for the master config.
                                        resp = "{" + q + "ok" + q + ":true," + q + "empty" + q + ":true}";
                                    }
                                }
                                else if (urlPath.StartsWith("/write-config-file"))
                                {
                                    string cfgDir = GetWorkspacePath("Config");
                                    if (!System.IO.Directory.Exists(cfgDir)) System.IO.Directory.CreateDirectory(cfgDir);
                                    string fName = ExtractQueryParam(urlPath, "name");
                                    if (string.IsNullOrEmpty(fName)) fName = "LiveArranger_Config.json";
                                    // The same name sanitising as /read-config-file, so a name
                                    // written here reads back under the same name there.
                                    foreach (char c in System.IO.Path.GetInvalidFileNameChars()) fName = fName.Replace(c, '_');
                                    string fullPath = System.IO.Path.Combine(cfgDir, fName);
                                    // The content arrives base64-encoded, from the body when
                                    // present, else from the b64 query value.
                                    string b64 = !string.IsNullOrEmpty(bodyText) ? bodyText.Trim() : ExtractQueryParam(urlPath, "b64");
                                    if (!string.IsNullOrEmpty(b64))
                                    {
                                        try
                                        {
                                            // The decoded bytes are read as UTF-8 text and written
                                            // back as UTF-8; invalid base64 lands in the catch and
                                            // returns its message.
                                            byte[] data = Convert.FromBase64String(b64);
                                            string decodedJson = System.Text.Encoding.UTF8.GetString(data);
                                            System.IO.File.WriteAllText(fullPath, decodedJson, System.Text.Encoding.UTF8);
                                            resp = "{" + q + "ok" + q + ":true}";
                                        }
                                        catch (Exception ex)
                                        {
                                            resp = "{" + q + "ok" + q + ":false," + q + "error" + q + ":" + q + EscapeJson(ex.Message) + q + "}";
                                        }
                                    }
                                    else
                                    {
                                        // No content at all gives ok:false without an error
                                        // message.
                                        resp = "{" + q + "ok" + q + ":false}";
                                    }
                                }
                                else if (urlPath.StartsWith("/save-disk-config"))
                                {
                                    string cfgDir = GetWorkspacePath("Config");
                                    if (!System.IO.Directory.Exists(cfgDir)) System.IO.Directory.CreateDirectory(cfgDir);
                                    string cfgFile = System.IO.Path.Combine(cfgDir, "LiveArranger_MasterConfig.json");
                                    // Unlike /write-config-file, only the b64 query value is read
                                    // here, and there is no local try: invalid base64 throws into
                                    // the outer catch, so no reply is written and the connection
                                    // just closes.
                                    string b64 = ExtractQueryParam(urlPath, "b64");
                                    if (!string.IsNullOrEmpty(b64))
                                    {
                                        byte[] data = Convert.FromBase64String(b64);
                                        string decodedJson = System.Text.Encoding.UTF8.GetString(data);
                                        System.IO.File.WriteAllText(cfgFile, decodedJson, System.Text.Encoding.UTF8);
                                        // The log line names the file that was written; no reply
                                        // is built here, so the caller gets the default ok.
                                        Log("[CONFIG SAVED] Конфигурация сохранена на диск: " + cfgFile);
                                    }
                                }
                                else if (urlPath.StartsWith("/set-json-dir"))
                                {
                                    string pDir = ExtractQueryParam(urlPath, "dir");
                                    string kind = (ExtractQueryParam(urlPath, "kind") ?? "").ToLowerInvariant();
                                    string home = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                                    string factoryDir = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "FactoryBank");
                                    string userDir = Path.Combine(home, "Live Arranger Studio\\Live Arranger Banks");
                                    // An existing dir wins; otherwise kind=factory picks
                                    // FactoryBank next to the executable, and any other kind picks
                                    // the user banks folder under Documents.
                                    string targetDir = !string.IsNullOrEmpty(pDir) && System.IO.Directory.Exists(pDir)
                                        ? pDir
                                        : (kind == "factory" ? factoryDir : userDir);
                                    if (System.IO.Directory.Exists(targetDir))
                                    {
                                        // Авто-подхват подпапки: если в targetDir нет bank-index.json,
                                        // проверяем подпапку S Premium V3 (пользовательский банк).
                                        string mIdx = System.IO.Path.Combine(targetDir, "bank-index.json");
                                        // When the chosen folder has no bank-index.json but the
                                        // fixed subfolder inside it does, that subfolder becomes
                                        // the target.
                                        if (!System.IO.File.Exists(mIdx))
                                        {
                                            string sSub = System.IO.Path.Combine(targetDir, "S Premium V3", "bank-index.json");
                                            if (System.IO.File.Exists(sSub)) targetDir = System.IO.Path.GetDirectoryName(sSub);
                                        }
                                        // SET_JSON_DIR is sent only for a folder that exists.
                                        WinVstMidiInjector.SendToStyleSamplerPipe("SET_JSON_DIR|" + targetDir);
                                        resp = "{" + q + "ok" + q + ":true," + q + "dir" + q + ":" + q + EscapeJson(targetDir) + q + "}";
                                    }
                                    else
                                    {
                                        // The reply still reports the folder that was tried, with
                                        // ok:false.
                                        resp = "{" + q + "ok" + q + ":false," + q + "dir" + q + ":" + q + EscapeJson(targetDir) + q + "}";
                                    }
                                }
                                else if (urlPath.StartsWith("/read-bank-index"))
                                {
                                    string pDir = ExtractQueryParam(urlPath, "dir");
                                    string kind = (ExtractQueryParam(urlPath, "kind") ?? "user").ToLowerInvariant();
                                    // kind defaults to user and activate to 1, so by default the
                                    // resolved folder is also sent to the sampler.
                                    string activate = (ExtractQueryParam(urlPath, "activate") ?? "1").ToLowerInvariant();
                                    string home = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                                    string cfgDir = Path.Combine(home, "Live Arranger Studio\\Config");
                                    string factoryDir = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "FactoryBank");
                                    string defaultBase = kind == "factory" ? factoryDir : Path.Combine(home, "Live Arranger Studio\\Live Arranger Banks");
                                    // Читаем последний сохранённый путь (LastJsonBankFolder / LastFactoryJsonBankFolder)
                                    string lastFile = Path.Combine(cfgDir, kind == "factory" ? "LiveArranger_LastFactoryJsonBankFolder.txt" : "LiveArranger_LastJsonBankFolder.txt");
                                    if (System.IO.File.Exists(lastFile))
                                    {
                                        try
                                        {
                                            // The remembered-folder file may begin with a byte
                                            // order mark, which TrimStart removes before the path
                                            // is checked.
                                            string lastDir = System.IO.File.ReadAllText(lastFile, System.Text.Encoding.UTF8).Trim().TrimStart('\uFEFF');
                                            if (!string.IsNullOrEmpty(lastDir) && System.IO.Directory.Exists(lastDir))
                                            {
                                                bool lastIsFactory = string.Equals(lastDir.TrimEnd('\\'), factoryDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
                                                // For any kind other than factory, a remembered
                                                // folder equal to the factory folder, ignoring case
                                                // and trailing backslashes, is ignored and the user
                                                // default stays.
                                                if (kind == "factory" || !lastIsFactory)
                                                {
                                                    defaultBase = lastDir;
                                                }
                                            }
                                        }
                                        catch { }
                                    }
                                    // An existing dir query value overrides both the remembered
                                    // and the default folder.
                                    string scanDir = !string.IsNullOrEmpty(pDir) && System.IO.Directory.Exists(pDir) ? pDir : defaultBase;
                                    // Сначала: если в scanDir лежит bank-index.json — используем это пространство (заводские / распакованные inband подпапки)
                                    string indexFile = System.IO.Path.Combine(scanDir, "bank-index.json");
                                    // Index lookup has three steps: the folder itself, then the
                                    // fixed subfolder, then a recursive search.
                                    if (!System.IO.File.Exists(indexFile))
                                    {
                                        // Вторая попытка: дочерняя подпапка с именем прошивки (пользовательский банк)
                                        string sSub = System.IO.Path.Combine(scanDir, "S Premium V3", "bank-index.json");
                                        if (System.IO.File.Exists(sSub))
                                        {
                                            indexFile = sSub;
                                        }
                                        else if (System.IO.Directory.Exists(scanDir))
                                        {
                                            // Третья попытка: рекурсивный поиск первого bank-index.json в любой подпапке
                                            try
                                            {
                                                // Last resort: the first bank-index.json anywhere
                                                // under the folder, in the order GetFiles returns;
                                                // an error during the walk leaves the index unfound.
                                                string[] found = System.IO.Directory.GetFiles(scanDir, "bank-index.json", System.IO.SearchOption.AllDirectories);
                                                if (found.Length > 0) indexFile = found[0];
                                            }
                                            catch { }
                                        }
                                    }
                                    // With no index found, every kind except user_only falls back
                                    // to the factory index when one exists, and scanDir switches
                                    // to the factory folder.
                                    if (!System.IO.File.Exists(indexFile) && kind != "user_only")
                                    {
                                        // Фоллбэк на заводской, если в выбранной папке и подпапках ничего не нашлось
                                        string factoryIndex = Path.Combine(factoryDir, "bank-index.json");
                                        if (System.IO.File.Exists(factoryIndex))
                                        {
                                            scanDir = factoryDir;
                                            indexFile = factoryIndex;
                                        }
                                    }
                                    else if (System.IO.File.Exists(indexFile)) {
                                        // Если bank-index.json найден в подпапке, базовой папкой становится его папка.
                                        string idxPar = System.IO.Path.GetDirectoryName(indexFile);
                                        // When an index was found in a subfolder, that subfolder
                                        // becomes scanDir, so the folder activated below is the
                                        // one holding the index.
                                        if (!string.IsNullOrEmpty(idxPar)) scanDir = idxPar;
                                    }
                                    // Any activate value other than 0 sends the resolved folder to
                                    // the sampler, provided it exists.
                                    if (activate != "0" && System.IO.Directory.Exists(scanDir))
                                    {
                                        WinVstMidiInjector.SendToStyleSamplerPipe("SET_JSON_DIR|" + scanDir);
                                    }
                                    // Only the other kinds can fall back to the saved voice
                                    // catalog; for factory and user_only the path is empty, and
                                    // File.Exists on an empty path returns false.
                                    string voiceCatalogFile = (kind == "factory" || kind == "user_only") ? "" : System.IO.Path.Combine(cfgDir, "LiveArranger_JsonVoiceCatalog.json");
                                    // Reply priority: the index text verbatim, then the saved
                                    // voice catalog, then a listing built from the folder's JSON
                                    // files, then a not-found error.
                                    if (System.IO.File.Exists(indexFile))
                                    {
                                        string idxText = System.IO.File.ReadAllText(indexFile, System.Text.Encoding.UTF8);
                                        resp = idxText;
                                    }
                                    else if (System.IO.File.Exists(voiceCatalogFile))
                                    {
                                        try
                                        {
                                            string vcText = System.IO.File.ReadAllText(voiceCatalogFile, System.Text.Encoding.UTF8);
                                            resp = vcText;
                                        }
                                        catch { resp = "{"+q+"ok"+q+":false}"; }
                                    }
                                    else if (System.IO.Directory.Exists(scanDir))
                                    {
                                        var sb = new System.Text.StringBuilder("{"+q+"ok"+q+":true,"+q+"path"+q+":"+q+EscapeJson(scanDir)+q+","+q+"instruments"+q+":[");
                                        bool first = true;
                                        try
                                        {
                                            string scanRoot = Path.Combine(scanDir, "Instruments");
                                            // Instruments under the bank folder is scanned when it
                                            // exists, otherwise the bank folder itself,
                                            // recursively in both cases.
                                            string scanBase = Directory.Exists(scanRoot) ? scanRoot : scanDir;
                                            var files = Directory.GetFiles(scanBase, "*.json", System.IO.SearchOption.AllDirectories);
                                            int currentProg = 0;
                                            foreach (var fp in files)
                                            {
                                                string fileName = Path.GetFileName(fp);
                                                string low = fileName.ToLowerInvariant();
                                                // Bank metadata files with these four names are
                                                // skipped so that only instrument manifests are
                                                // listed.
                                                if (low == "bank-index.json" || low == "bank-info.json" || low == "bank-settings.json" || low == "voice-passport.json") continue;
                                                
                                                string dispName = Path.GetFileNameWithoutExtension(fp);
                                                string catName = Path.GetFileName(Path.GetDirectoryName(fp));
                                                // category is the manifest's parent folder name;
                                                // files directly in Instruments, or with no parent
                                                // name, take the bank folder's name.
                                                if (string.IsNullOrEmpty(catName) || catName.Equals("Instruments", StringComparison.OrdinalIgnoreCase)) catName = Path.GetFileName(scanDir);

                                                if (!first) sb.Append(",");
                                                first = false;
                                                
                                                // Programs follow listing order and wrap at 128, and
                                                // bankMsb is always 0. Example: the 1st file gets
                                                // program 0, the 128th gets 127, the 129th gets 0
                                                // again.
                                                sb.Append("{"+q+"displayName"+q+":"+q+EscapeJson(dispName)+q+","+
                                                          q+"name"+q+":"+q+EscapeJson(dispName)+q+","+
                                                          q+"category"+q+":"+q+EscapeJson(catName)+q+","+
                                                          q+"manifest"+q+":"+q+EscapeJson(fileName)+q+","+
                                                          q+"program"+q+":"+(currentProg % 128)+","+
                                                          q+"bankMsb"+q+":0}");
                                                currentProg++;
                                            }
                                        }
                                        catch { }
                                        // A failure during the walk is swallowed, and the array
                                        // closes with whatever items were added before it.
                                        sb.Append("]}");
                                        resp = sb.ToString();
                                    }
                                    else
                                    {
                                        // Reached only when the folder itself does not exist; the
                                        // message includes the escaped path.
                                        resp = "{"+q+"ok"+q+":false,"+q+"error"+q+":"+q+"Folder not found: "+EscapeJson(scanDir)+q+"}";
                                    }
                                }
                                else if (urlPath.StartsWith("/pick-export-file"))
                                {
                                    // ext defaults to mid, and the name to Arrangement_Export plus
                                    // that extension. Example: ext=wav with no name suggests
                                    // Arrangement_Export.wav.
                                    string extTarget = ExtractQueryParam(urlPath, "ext").Trim().ToLowerInvariant();
                                    if (string.IsNullOrEmpty(extTarget)) extTarget = "mid";
                                    string desiredName = ExtractQueryParam(urlPath, "name").Trim();
                                    if (string.IsNullOrEmpty(desiredName)) desiredName = "Arrangement_Export." + extTarget;

                                    string recDir = GetWorkspacePath("Recordings");
                                    // The last-export-folder file sits in the workspace Config
                                    // folder.
                                    string lastExportDirFile = GetWorkspacePath("Config", "LiveArranger_LastExportDir.txt");
                                    try
                                    {
                                        if (System.IO.File.Exists(lastExportDirFile))
                                        {
                                            string sd = System.IO.File.ReadAllText(lastExportDirFile, System.Text.Encoding.UTF8).Trim();
                                            // The dialog starts in the last export folder while it
                                            // still exists, else in the workspace Recordings
                                            // folder.
                                            if (!string.IsNullOrEmpty(sd) && System.IO.Directory.Exists(sd)) recDir = sd;
                                        }
                                        // The start folder is created when missing so the dialog
                                        // can open there.
                                        if (!System.IO.Directory.Exists(recDir)) System.IO.Directory.CreateDirectory(recDir);
                                    }
                                    catch { }

                                    string selectedFullPath = "";
                                    try
                                    {
                                        // A tiny, almost transparent, top-most owner form is shown
                                        // and activated first, so the save dialog it owns opens in
                                        // front of other windows even while the host window is
                                        // hidden.
                                        var dialogForm = new System.Windows.Forms.Form();
                                        try
                                        {
                                            dialogForm.TopMost = true;
                                            dialogForm.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
                                            dialogForm.Size = new System.Drawing.Size(1, 1);
                                            dialogForm.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
                                            dialogForm.ShowInTaskbar = false;
                                            dialogForm.Opacity = 0.01;
                                            dialogForm.Show();
                                            dialogForm.BringToFront();
                                            dialogForm.Activate();

                                            using (var dlg = new System.Windows.Forms.SaveFileDialog())
                                            {
                                                dlg.InitialDirectory = recDir;
                                                dlg.FileName = desiredName;
                                                dlg.OverwritePrompt = true;
                                                // Only wav gets the WAV filter and title; any other
                                                // extension gets the MIDI filter and a .mid default
                                                // extension.
                                                if (extTarget == "wav")
                                                {
                                                    dlg.Title = "Выберите папку и имя для сохранения аудиофайла (.WAV)";
                                                    dlg.Filter = "WAV Audio File (*.wav)|*.wav|Все файлы (*.*)|*.*";
                                                    dlg.DefaultExt = "wav";
                                                }
                                                else
                                                {
                                                    dlg.Title = "Выберите папку и имя для сохранения MIDI-файла (.MID)";
                                                    dlg.Filter = "Standard MIDI File (*.mid)|*.mid|Все файлы (*.*)|*.*";
                                                    dlg.DefaultExt = "mid";
                                                }

                                                // Only the chosen path is returned; nothing is
                                                // written here, and a later /save-binary-export or
                                                // /render-song-wav writes the file.
                                                if (dlg.ShowDialog(dialogForm) == System.Windows.Forms.DialogResult.OK && !string.IsNullOrEmpty(dlg.FileName))
                                                {
                                                    selectedFullPath = dlg.FileName;
                                                    try
                                                    {
                                                        string selectedDir = System.IO.Path.GetDirectoryName(selectedFullPath);
                                                        // The chosen folder is registered through
                                                        // AddUserChosenFolder and remembered for the next
                                                        // export; failures in this bookkeeping do not cancel
                                                        // the pick.
                                                        if (!string.IsNullOrEmpty(selectedDir)) { AddUserChosenFolder(selectedDir); System.IO.File.WriteAllText(lastExportDirFile, selectedDir, System.Text.Encoding.UTF8); }
                                                    }
                                                    catch { }
                                                }
                                            }
                                            // The owner form is closed after the dialog and
                                            // disposed in finally, even when the dialog throws.
                                            dialogForm.Close();
                                        }
                                        finally
                                        {
                                            if (dialogForm != null) dialogForm.Dispose();
                                        }
                                    }
                                    catch (Exception dlgEx)
                                    {
                                        // A dialog error is logged and treated like a cancel.
                                        Log("[EXPORT DIALOG ERROR] " + dlgEx.Message);
                                    }

                                    // An empty path, whether from cancel or from an error, answers
                                    // with cancelled:true.
                                    if (!string.IsNullOrEmpty(selectedFullPath))
                                    {
                                        resp = "{" + q + "ok" + q + ":true," + q + "path" + q + ":" + q + EscapeJson(selectedFullPath) + q + "}";
                                    }
                                    else
                                    {
                                        resp = "{" + q + "ok" + q + ":false," + q + "cancelled" + q + ":true}";
                                    }
                                }
                                else if (urlPath.StartsWith("/save-binary-export"))
                                {
                                    string savePath = ExtractQueryParam(urlPath, "path");
                                    // The data comes from the body when one is present, else from
                                    // the b64 query value.
                                    string b64 = !string.IsNullOrEmpty(bodyText) ? bodyText.Trim() : ExtractQueryParam(urlPath, "b64");
                                    if (!string.IsNullOrEmpty(savePath) && !string.IsNullOrEmpty(b64))
                                    {
                                        try
                                        {
                                            // CheckInsideWritableFolder runs before any folder is
                                            // created or byte written; if it throws, the catch
                                            // below returns its message as the error.
                                            CheckInsideWritableFolder(savePath);
                                            string dirPart = System.IO.Path.GetDirectoryName(savePath);
                                            // Missing parent folders are created, so a path into a
                                            // new subfolder works.
                                            if (!string.IsNullOrEmpty(dirPart) && !System.IO.Directory.Exists(dirPart)) System.IO.Directory.CreateDirectory(dirPart);
                                            byte[] rawData = Convert.FromBase64String(b64);
                                            System.IO.File.WriteAllBytes(savePath, rawData);
                                            Log("[EXPORT SAVED] Файл сохранён: " + savePath + " (" + rawData.Length + " байт)");
                                            // The reply reports the decoded byte count. Example:
                                            // an 8-character base64 string without padding decodes
                                            // to 6 bytes.
                                            resp = "{" + q + "ok" + q + ":true," + q + "path" + q + ":" + q + EscapeJson(savePath) + q + "," + q + "size" + q + ":" + rawData.Length + "}";
                                        }
                                        catch (Exception saveEx)
                                        {
                                            resp = "{" + q + "ok" + q + ":false," + q + "error" + q + ":" + q + EscapeJson(saveEx.Message) + q + "}";
                                        }
                                    }
                                    else
                                    {
                                        // Either a missing path or missing data gives this error.
                                        resp = "{" + q + "ok" + q + ":false," + q + "error" + q + ":" + q + "Empty path or data" + q + "}";
                                    }
                                }
                                else if (urlPath.StartsWith("/render-song-wav"))
                                {
                                    string wavPath = ExtractQueryParam(urlPath, "path");
                                    // Both a target path and a non-empty body are needed; the body
                                    // is the schedule text sent to the sampler ahead of the render
                                    // command.
                                    if (!string.IsNullOrEmpty(wavPath) && !string.IsNullOrEmpty(bodyText))
                                    {
                                        try
                                        {
                                            // The target is checked before the old file is
                                            // deleted; a throw becomes the error reply.
                                            CheckInsideWritableFolder(wavPath);
                                            // Remove any previous target WAV file
                                            if (System.IO.File.Exists(wavPath)) System.IO.File.Delete(wavPath);

                                            // Pipe message containing schedule + RENDER_WAV command
                                            WinVstMidiInjector.SendToStyleSamplerPipe(bodyText + "\nRENDER_WAV|" + wavPath + "\n");

                                            // Poll until the rendered WAV file stops growing (max 15 s)
                                            int waitTimeMs = 0;
                                            // The old file was deleted first, so any size seen
                                            // below comes from the new render. prevSize starts at
                                            // -1 so the first size seen can never count as stable.
                                            long prevSize = -1;
                                            while (waitTimeMs < 15000)
                                            {
                                                // Thread.Sleep blocks the thread running this
                                                // handler for the whole wait, so no other request
                                                // and no other tick work runs until it ends.
                                                System.Threading.Thread.Sleep(60);
                                                waitTimeMs += 60;
                                                if (System.IO.File.Exists(wavPath))
                                                {
                                                    var fi = new System.IO.FileInfo(wavPath);
                                                    // Polling stops when the file exceeds 44 bytes and
                                                    // its size equals the previous poll, meaning two
                                                    // reads 60 ms apart agree. Example: sizes 0, 2048,
                                                    // 4096, 4096 stop at the fourth poll, about 240 ms
                                                    // in. Without that, the loop gives up after 250
                                                    // polls, 15000 ms.
                                                    if (fi.Length > 44 && fi.Length == prevSize) break;
                                                    prevSize = fi.Length;
                                                }
                                            }

                                            long wavSize = System.IO.File.Exists(wavPath) ? (new System.IO.FileInfo(wavPath).Length) : 0;
                                            Log("[WAV RENDER] Студийный .WAV файл отрендерен: " + wavPath + " (" + wavSize + " байт)");
                                            // ok is true only when the final file exceeds 44
                                            // bytes; after a timeout the current size is still
                                            // reported.
                                            resp = "{" + q + "ok" + q + ":" + (wavSize > 44 ? "true" : "false") + "," + q + "path" + q + ":" + q + EscapeJson(wavPath) + q + "," + q + "size" + q + ":" + wavSize + "}";
                                        }
                                        catch (Exception wavEx)
                                        {
                                            // Errors from the check, the delete or the pipe send
                                            // come back with their message.
                                            resp = "{" + q + "ok" + q + ":false," + q + "error" + q + ":" + q + EscapeJson(wavEx.Message) + q + "}";
                                        }
                                    }
                                    else
                                    {
                                        resp = "{" + q + "ok" + q + ":false}";
                                    }
                                }
                                else if (urlPath.StartsWith("/pick-las-folder"))
                                {
                                    string cfgDir = GetWorkspacePath("Config");
                                    if (!System.IO.Directory.Exists(cfgDir)) System.IO.Directory.CreateDirectory(cfgDir);

                                    string lastLasFolderFile = System.IO.Path.Combine(cfgDir, "LiveArranger_LastLasFolder.txt");
                                    string desired = ExtractQueryParam(urlPath, "dir");
                                    // The start folder is the dir query value, else the remembered
                                    // LAS folder.
                                    if (string.IsNullOrEmpty(desired) && System.IO.File.Exists(lastLasFolderFile))
                                    {
                                        try
                                        {
                                            desired = System.IO.File.ReadAllText(lastLasFolderFile, System.Text.Encoding.UTF8).Trim();
                                        }
                                        catch { }
                                    }
                                    // With neither, the workspace Styles\LAS Style folder is used,
                                    // created if missing so the dialog can open there.
                                    if (string.IsNullOrEmpty(desired)) desired = GetWorkspacePath("Styles", "LAS Style");
                                    try
                                    {
                                        if (!System.IO.Directory.Exists(desired)) System.IO.Directory.CreateDirectory(desired);
                                    }
                                    catch { }

                                    string selectedPath = "";
                                    try
                                    {
                                        var owner = new Form();
                                        try
                                        {
                                            owner.TopMost = true;
                                            owner.StartPosition = FormStartPosition.CenterScreen;
                                            owner.Size = new Size(1, 1);
                                            owner.FormBorderStyle = FormBorderStyle.None;
                                            owner.ShowInTaskbar = false;
                                            owner.Opacity = 0.01;
                                            owner.Show(); owner.BringToFront(); owner.Activate();
                                            using (var dlg = new FolderBrowserDialog())
                                            {
                                                dlg.Description = "Выберите папку для сохранения и автоматической загрузки стилей .LAS (Стиль + VST3 плагины):";
                                                // A start folder that could not be created falls
                                                // back to the workspace root.
                                                dlg.SelectedPath = System.IO.Directory.Exists(desired) ? desired : GetWorkspacePath();
                                                dlg.ShowNewFolderButton = true;
                                                if (dlg.ShowDialog(owner) == DialogResult.OK) selectedPath = dlg.SelectedPath;
                                            }
                                            owner.Close();
                                        }
                                        finally { if(owner != null) owner.Dispose(); }
                                    }
                                    catch { }
                                    if (!string.IsNullOrEmpty(selectedPath))
                                    {
                                        // The pick is registered through AddUserChosenFolder, then
                                        // stored both in the text file and in the master config's
                                        // lasStylesPath field.
                                        AddUserChosenFolder(selectedPath);
                                        // Сохраняем выбранный путь папки LAS в памяти и глобальном конфиге (и текстовом файле для обратной совместимости)
                                        try
                                        {
                                            if (!System.IO.Directory.Exists(selectedPath)) System.IO.Directory.CreateDirectory(selectedPath);
                                            System.IO.File.WriteAllText(lastLasFolderFile, selectedPath, System.Text.Encoding.UTF8);
                                            UpdateMasterConfigPathField("lasStylesPath", selectedPath);
                                        }
                                        catch { }

                                        var lasStyles = new StringBuilder("[");
                                        bool lasFirst = true;
                                        try
                                        {
                                            // Every .las file under the chosen folder,
                                            // recursively, is listed with the fixed folder label
                                            // LAS Style and tempo 120; a failing walk returns an
                                            // empty list.
                                            string[] lasPaths = System.IO.Directory.GetFiles(selectedPath, "*.las", System.IO.SearchOption.AllDirectories);
                                            foreach (string fp in lasPaths)
                                            {
                                                string fileName = System.IO.Path.GetFileName(fp);
                                                if (!lasFirst) lasStyles.Append(",");
                                                lasFirst = false;
                                                lasStyles.Append("{" + q + "fileName" + q + ":" + q + EscapeJson(fileName) + q + "," +
                                                            q + "folder" + q + ":" + q + "LAS Style" + q + "," +
                                                            q + "fullPath" + q + ":" + q + EscapeJson(fp) + q + "," +
                                                            q + "tempo" + q + ":120}");
                                            }
                                        }
                                        catch { }
                                        lasStyles.Append("]");
                                        // The reply carries the chosen path together with the
                                        // style list, so the caller needs no second request.
                                        resp = "{" + q + "ok" + q + ":true," + q + "path" + q + ":" + q + EscapeJson(selectedPath) + q + "," + q + "styles" + q + ":" + lasStyles.ToString() + "}";
                                    }
                                    else
                                    {
                                        resp = "{" + q + "ok" + q + ":false," + q + "cancelled" + q + ":true}";
                                    }
                                }
                                else if (urlPath.StartsWith("/get-las-styles-catalog"))
                                {
                                    string cfgDir = GetWorkspacePath("Config");
                                    if (!System.IO.Directory.Exists(cfgDir)) System.IO.Directory.CreateDirectory(cfgDir);

                                    string lastLasFolderFile = System.IO.Path.Combine(cfgDir, "LiveArranger_LastLasFolder.txt");
                                    string setDir = ExtractQueryParam(urlPath, "setDir");
                                    // setDir, when given, is created if needed and stored as the
                                    // remembered LAS folder first, so the listing below uses it.
                                    if (!string.IsNullOrEmpty(setDir)) {
                                        try {
                                            if (!System.IO.Directory.Exists(setDir)) System.IO.Directory.CreateDirectory(setDir);
                                            System.IO.File.WriteAllText(lastLasFolderFile, setDir, System.Text.Encoding.UTF8);
                                        } catch { }
                                    }

                                    string defaultLasDir = GetWorkspacePath("Styles", "LAS Style");
                                    string lastLasDir = defaultLasDir;
                                    if (System.IO.File.Exists(lastLasFolderFile))
                                    {
                                        try {
                                            string saved = System.IO.File.ReadAllText(lastLasFolderFile, System.Text.Encoding.UTF8).Trim();
                                            // An empty remembered value keeps the default LAS
                                            // folder.
                                            if (!string.IsNullOrEmpty(saved)) lastLasDir = saved;
                                        } catch { }
                                    }
                                    try {
                                        if (!System.IO.Directory.Exists(lastLasDir)) System.IO.Directory.CreateDirectory(lastLasDir);
                                    } catch { }

                                    var scanFolders = new List<string>();
                                    // Scan order: the remembered LAS folder first, then the
                                    // default LAS folder, then the remembered style folder.
                                    scanFolders.Add(lastLasDir);

                                    string fallbackLas = GetWorkspacePath("Styles", "LAS Style");
                                    // List.Contains compares exactly, so two spellings of the same
                                    // folder can both enter the list; the file set below keeps
                                    // their files from repeating.
                                    if (!scanFolders.Contains(fallbackLas) && System.IO.Directory.Exists(fallbackLas)) {
                                        scanFolders.Add(fallbackLas);
                                    }

                                    string cfgStyleLas = System.IO.Path.Combine(cfgDir, "LiveArranger_LastStyleFolder.txt");
                                    if (System.IO.File.Exists(cfgStyleLas)) {
                                        try {
                                            string savedCfg = System.IO.File.ReadAllText(cfgStyleLas, System.Text.Encoding.UTF8).Trim();
                                            // The remembered style folder is added only when it
                                            // exists and is not already listed.
                                            if (!string.IsNullOrEmpty(savedCfg) && System.IO.Directory.Exists(savedCfg) && !scanFolders.Contains(savedCfg)) {
                                                scanFolders.Add(savedCfg);
                                            }
                                        } catch { }
                                    }

                                    // The case-insensitive set drops files reached twice, as when
                                    // one scan folder lies inside another. Example: with Styles
                                    // remembered and Styles\LAS Style as the default, files in the
                                    // subfolder appear once.
                                    var lasPathsSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                                    var lasStyles = new StringBuilder("[");
                                    bool lasFirst = true;
                                    foreach (string dir in scanFolders) {
                                        try {
                                            // A folder that vanished or fails to list is skipped
                                            // without affecting the others.
                                            if (!System.IO.Directory.Exists(dir)) continue;
                                            string[] lasPaths = System.IO.Directory.GetFiles(dir, "*.las", System.IO.SearchOption.AllDirectories);
                                            foreach (string fp in lasPaths) {
                                                if (lasPathsSet.Contains(fp)) continue;
                                                lasPathsSet.Add(fp);
                                                string fileName = System.IO.Path.GetFileName(fp);
                                                if (!lasFirst) lasStyles.Append(",");
                                                lasFirst = false;
                                                lasStyles.Append("{" + q + "fileName" + q + ":" + q + EscapeJson(fileName) + q + "," +
                                                            q + "folder" + q + ":" + q + "LAS Style" + q + "," +
                                                            q + "fullPath" + q + ":" + q + EscapeJson(fp) + q + "," +
                                                            q + "tempo" + q + ":120}");
                                            }
                                        } catch { }
                                    }
                                    lasStyles.Append("]");
                                    // path reports the remembered or default LAS folder only, not
                                    // every folder that was scanned.
                                    resp = "{" + q + "ok" + q + ":true," + q + "path" + q + ":" + q + EscapeJson(lastLasDir) + q + "," + q + "styles" + q + ":" + lasStyles.ToString() + "}";
                                }
                                else if (urlPath.StartsWith("/pick-autovoice-folder"))
                                {
                                    string desired = ExtractQueryParam(urlPath, "dir");
                                    // The start folder defaults to AutoVoicePresets in the
                                    // workspace and is created if missing.
                                    if (string.IsNullOrEmpty(desired)) desired = GetWorkspacePath("AutoVoicePresets");
                                    try { if (!System.IO.Directory.Exists(desired)) System.IO.Directory.CreateDirectory(desired); } catch {}
                                    
                                    string selectedPath = "";
                                    try
                                    {
                                        var owner = new Form();
                                        try
                                        {
                                            owner.TopMost = true;
                                            owner.StartPosition = FormStartPosition.CenterScreen;
                                            owner.Size = new Size(1, 1);
                                            owner.FormBorderStyle = FormBorderStyle.None;
                                            owner.ShowInTaskbar = false;
                                            owner.Opacity = 0.01;
                                            owner.Show(); owner.BringToFront(); owner.Activate();
                                            using (var dlg = new FolderBrowserDialog())
                                            {
                                                dlg.Description = "Выберите папку на диске для сохранения настроек AUTO VOICE (OTS 1-4) каждого стиля";
                                                dlg.SelectedPath = System.IO.Directory.Exists(desired) ? desired : GetWorkspacePath();
                                                dlg.ShowNewFolderButton = true;
                                                // Same hidden top-most owner form as the other
                                                // pickers, so the dialog opens in front.
                                                if (dlg.ShowDialog(owner) == DialogResult.OK) selectedPath = dlg.SelectedPath;
                                            }
                                            owner.Close();
                                        }
                                        finally { if(owner != null) owner.Dispose(); }
                                    }
                                    catch { }
                                    if (!string.IsNullOrEmpty(selectedPath))
                                    {
                                        AddUserChosenFolder(selectedPath);
                                        // Сохраняем выбранный путь AUTO VOICE Presets в глобальном конфиге и памяти
                                        UpdateMasterConfigPathField("autoVoicePresetsPath", selectedPath);
                                        try
                                        {
                                            if (!System.IO.Directory.Exists(selectedPath)) System.IO.Directory.CreateDirectory(selectedPath);
                                        }
                                        catch { }
                                        resp = "{" + q + "ok" + q + ":true," + q + "path" + q + ":" + q + EscapeJson(selectedPath) + q + "}";
                                    }
                                    else
                                    {
                                        resp = "{" + q + "ok" + q + ":false," + q + "cancelled" + q + ":true}";
                                    }
                                }
                                else if (urlPath.StartsWith("/save-autovoice-presets"))
                                {
                                    string destDir = ExtractQueryParam(urlPath, "dir");
                                    // Destination defaults to the workspace AutoVoicePresets
                                    // folder; only the b64 query value carries data, and no body
                                    // is read.
                                    if (string.IsNullOrEmpty(destDir)) destDir = GetWorkspacePath("AutoVoicePresets");
                                    string styleNameHint = ExtractQueryParam(urlPath, "style");
                                    string b64 = ExtractQueryParam(urlPath, "b64");
                                    try {
                                        // The destination passes CheckInsideWritableFolder before
                                        // it is created; a throw becomes the error reply.
                                        CheckInsideWritableFolder(destDir);
                                        if (!System.IO.Directory.Exists(destDir)) System.IO.Directory.CreateDirectory(destDir);
                                        if (!string.IsNullOrEmpty(b64)) {
                                            byte[] bytes = Convert.FromBase64String(b64);
                                            string jsonStr = System.Text.Encoding.UTF8.GetString(bytes);
                                            string mainFile = System.IO.Path.Combine(destDir, "AutoVoice_AllStyles.json");
                                            // The combined file is always written first.
                                            System.IO.File.WriteAllText(mainFile, jsonStr, System.Text.Encoding.UTF8);
                                            string savedFile = mainFile;
                                            // With a style hint, the same JSON also goes to a
                                            // per-style file, whose path is then reported.
                                            // Example: style=Pop/Rock gives
                                            // Pop_Rock.autovoice.json.
                                            if (!string.IsNullOrEmpty(styleNameHint))
                                            {
                                                string safeName = styleNameHint;
                                                foreach (char c in System.IO.Path.GetInvalidFileNameChars()) safeName = safeName.Replace(c, '_');
                                                string individualFile = System.IO.Path.Combine(destDir, safeName + ".autovoice.json");
                                                System.IO.File.WriteAllText(individualFile, jsonStr, System.Text.Encoding.UTF8);
                                                savedFile = individualFile;
                                            }
                                            Log("[AUTO VOICE SAVED] " + savedFile);
                                            resp = "{" + q + "ok" + q + ":true," + q + "savedPath" + q + ":" + q + EscapeJson(savedFile) + q + "}";
                                        } else {
                                            // A missing payload is an error, but the destination
                                            // folder may already have been created.
                                            resp = "{" + q + "ok" + q + ":false," + q + "error" + q + ":" + q + "Empty payload" + q + "}";
                                        }
                                    } catch (Exception ex) {
                                        resp = "{" + q + "ok" + q + ":false," + q + "error" + q + ":" + q + EscapeJson(ex.Message) + q + "}";
                                    }
                                }
                                else if (urlPath.StartsWith("/load-autovoice-presets"))
                                {
                                    string scanDir = ExtractQueryParam(urlPath, "dir");
                                    if (string.IsNullOrEmpty(scanDir)) scanDir = GetWorkspacePath("AutoVoicePresets");
                                    try {
                                        string mainFile = System.IO.Path.Combine(scanDir, "AutoVoice_AllStyles.json");
                                        if (System.IO.File.Exists(mainFile)) {
                                            string json = System.IO.File.ReadAllText(mainFile, System.Text.Encoding.UTF8);
                                            // The combined file is returned verbatim as the reply.
                                            resp = json;
                                        } else {
                                            resp = "{" + q + "ok" + q + ":true," + q + "empty" + q + ":true}";
                                        }
                                    } catch {
                                        // A read error answers the same as a missing file.
                                        resp = "{" + q + "ok" + q + ":true," + q + "empty" + q + ":true}";
                                    }
                                }
                                else if (urlPath.StartsWith("/rescan-vst"))
                                {
                                    ScanVstFolders(true);
                                    // count reports the plugin total after the forced rescan
                                    // finished.
                                    resp = "{" + q + "ok" + q + ":true," + q + "count" + q + ":" + plugins.Count + "}";
                                }
                                else if (urlPath.StartsWith("/read-style-file"))
                                {
                                    string pathParam = ExtractQueryParam(urlPath, "path");
                                    // Any existing file path is read whole and returned
                                    // base64-encoded; an empty or missing path gives File not
                                    // found.
                                    if (!string.IsNullOrEmpty(pathParam) && System.IO.File.Exists(pathParam))
                                    {
                                        byte[] bytes = System.IO.File.ReadAllBytes(pathParam);
                                        string b64 = Convert.ToBase64String(bytes);
                                        resp = "{" + q + "ok" + q + ":true," + q + "b64" + q + ":" + q + b64 + q + "}";
                                    }
                                    else
                                    {
                                        resp = "{" + q + "ok" + q + ":false," + q + "error" + q + ":" + q + "File not found" + q + "}";
                                    }
                                }
                                else if (urlPath.StartsWith("/pick-donor-style-file"))
                                {
                                    string picked = "";
                                    try
                                    {
                                        var owner = new Form();
                                        try
                                        {
                                            owner.TopMost = true;
                                            owner.StartPosition = FormStartPosition.CenterScreen;
                                            owner.Size = new Size(1, 1);
                                            owner.FormBorderStyle = FormBorderStyle.None;
                                            owner.ShowInTaskbar = false;
                                            // Same owner-form technique, here fully transparent.
                                            owner.Opacity = 0;
                                            owner.Show();
                                            owner.BringToFront();
                                            owner.Activate();
                                            using (var dlg = new OpenFileDialog())
                                            {
                                            dlg.Title = "Выберите стиль-донор (.STY, .PRS, .SST, .BCS)";
                                            dlg.Filter = "Style & LAS Files (*.sty;*.prs;*.sst;*.bcs;*.las)|*.sty;*.prs;*.sst;*.bcs;*.las|All Files (*.*)|*.*";
                                            // RestoreDirectory puts the process working directory
                                            // back after the dialog, so relative paths used
                                            // elsewhere are not moved by the pick.
                                            dlg.RestoreDirectory = true;
                                            if (dlg.ShowDialog(owner) == DialogResult.OK) picked = dlg.FileName;
                                        }
                                        }
                                        finally { if(owner != null) owner.Dispose(); }
                                    }
                                    catch { }
                                    // The picked file's full content comes back base64-encoded,
                                    // together with its name and full path.
                                    if (!string.IsNullOrEmpty(picked) && System.IO.File.Exists(picked))
                                    {
                                        byte[] bytes = System.IO.File.ReadAllBytes(picked);
                                        string b64 = Convert.ToBase64String(bytes);
                                        string fn = System.IO.Path.GetFileName(picked);
                                        resp = "{" + q + "ok" + q + ":true," + q + "fileName" + q + ":" + q + EscapeJson(fn) + q + "," + q + "fullPath" + q + ":" + q + EscapeJson(picked) + q + "," + q + "b64" + q + ":" + q + b64 + q + "}";
                                    }
                                    else
                                    {
                                        // Cancel, a dialog error or a file that vanished all
                                        // answer cancelled:true.
                                        resp = "{" + q + "ok" + q + ":false," + q + "cancelled" + q + ":true}";
                                    }
                                }
                                else if (urlPath.StartsWith("/pick-midi-file"))
                                {
                                    string picked = "";
                                    try
                                    {
                                        var owner = new Form();
                                        try
                                        {
                                            owner.TopMost = true;
                                            owner.StartPosition = FormStartPosition.CenterScreen;
                                            owner.Size = new Size(1, 1);
                                            owner.FormBorderStyle = FormBorderStyle.None;
                                            owner.ShowInTaskbar = false;
                                            owner.Opacity = 0;
                                            owner.Show(); owner.BringToFront(); owner.Activate();
                                            using (var dlg = new OpenFileDialog())
                                            {
                                            dlg.Title = "Выберите MIDI-файл (.MID)";
                                            // Only the filter and title differ from the donor
                                            // picker; the reply has the same shape.
                                            dlg.Filter = "MIDI Files (*.mid;*.midi)|*.mid;*.midi|All Files (*.*)|*.*";
                                            dlg.RestoreDirectory = true;
                                            if (dlg.ShowDialog(owner) == DialogResult.OK) picked = dlg.FileName;
                                        }
                                        }
                                        finally { if(owner != null) owner.Dispose(); }
                                    }
                                    catch { }
                                    if (!string.IsNullOrEmpty(picked) && System.IO.File.Exists(picked))
                                    {
                                        byte[] bytes = System.IO.File.ReadAllBytes(picked);
                                        string b64 = Convert.ToBase64String(bytes);
                                        string fn = System.IO.Path.GetFileName(picked);
                                        resp = "{" + q + "ok" + q + ":true," + q + "fileName" + q + ":" + q + EscapeJson(fn) + q + "," + q + "fullPath" + q + ":" + q + EscapeJson(picked) + q + "," + q + "b64" + q + ":" + q + b64 + q + "}";
                                    }
                                    else
                                    {
                                        resp = "{" + q + "ok" + q + ":false," + q + "cancelled" + q + ":true}";
                                    }
                                }
                                else if (urlPath.StartsWith("/pick-save-style-folder"))
                                {
                                    string desired = ExtractQueryParam(urlPath, "dir");
                                    // Start folder fallback: an existing dir query value, else the
                                    // remembered style folder if it still exists.
                                    if (string.IsNullOrEmpty(desired) || !System.IO.Directory.Exists(desired))
                                    {
                                        string lastStyleFolder = GetWorkspacePath("Config", "LiveArranger_LastStyleFolder.txt");
                                        if (System.IO.File.Exists(lastStyleFolder))
                                        {
                                            try { string last = System.IO.File.ReadAllText(lastStyleFolder, System.Text.Encoding.UTF8).Trim(); if (!string.IsNullOrEmpty(last) && System.IO.Directory.Exists(last)) desired = last; } catch { }
                                        }
                                    }
                                    if (string.IsNullOrEmpty(desired) || !System.IO.Directory.Exists(desired))
                                    {
                                        // With neither, the workspace Styles folder is used,
                                        // created if missing.
                                        desired = GetWorkspacePath("Styles");
                                        try { if (!System.IO.Directory.Exists(desired)) System.IO.Directory.CreateDirectory(desired); } catch { }
                                    }
                                    string selectedPath = "";
                                    try
                                    {
                                        var owner = new Form();
                                        try
                                        {
                                            owner.TopMost = true;
                                            owner.StartPosition = FormStartPosition.CenterScreen;
                                            owner.Size = new Size(1, 1);
                                            owner.FormBorderStyle = FormBorderStyle.None;
                                            owner.ShowInTaskbar = false;
                                            owner.Opacity = 0;
                                            owner.Show(); owner.BringToFront(); owner.Activate();
                                            using (var dlg = new FolderBrowserDialog())
                                            {
                                                dlg.Description = "Выберите папку для сохранения нового стиля (.STY / .PRS):";
                                                dlg.ShowNewFolderButton = true;
                                                dlg.SelectedPath = desired;
                                                if (dlg.ShowDialog(owner) == DialogResult.OK) selectedPath = dlg.SelectedPath;
                                            }
                                        }
                                        finally { if(owner != null) owner.Dispose(); }
                                    }
                                    catch { }
                                    if (!string.IsNullOrEmpty(selectedPath))
                                    {
                                        AddUserChosenFolder(selectedPath);
                                        // folderName is the last path segment. Example:
                                        // D:\Styles\Pop gives Pop.
                                        string folderName = new System.IO.DirectoryInfo(selectedPath).Name;
                                        resp = "{" + q + "ok" + q + ":true," + q + "path" + q + ":" + q + EscapeJson(selectedPath) + q + "," + q + "folderName" + q + ":" + q + EscapeJson(folderName) + q + "}";
                                    }
                                    else
                                    {
                                        resp = "{" + q + "ok" + q + ":false," + q + "cancelled" + q + ":true}";
                                    }
                                }
                                else if (urlPath.StartsWith("/write-workspace-file"))
                                {
                                    try
                                    {
                                        string dirParam = ExtractQueryParam(urlPath, "dir");
                                        string subParam = ExtractQueryParam(urlPath, "sub");
                                        // sub defaults to Styles and is used only when no dir is
                                        // given.
                                        if (string.IsNullOrEmpty(subParam)) subParam = "Styles";
                                        string nameParam = ExtractQueryParam(urlPath, "name");
                                        // The file name defaults to CustomStyle.sty.
                                        if (string.IsNullOrEmpty(nameParam)) nameParam = "CustomStyle.sty";
                                        // Invalid file-name characters, slashes included, become
                                        // underscores, so the name stays one file inside the
                                        // target folder.
                                        foreach (char inv in System.IO.Path.GetInvalidFileNameChars()) nameParam = nameParam.Replace(inv, '_');
                                        string appendFlag = ExtractQueryParam(urlPath, "append");
                                        string b64Param = ExtractQueryParam(urlPath, "b64");

                                        // dir, when given, is the full target folder; otherwise
                                        // sub names a folder inside the workspace.
                                        string targetFolder = !string.IsNullOrEmpty(dirParam) ? dirParam : System.IO.Path.Combine(GetWorkspacePath(), subParam);
                                        // The target folder passes CheckInsideWritableFolder
                                        // before it is created; a throw becomes the error reply.
                                        CheckInsideWritableFolder(targetFolder);
                                        if (!System.IO.Directory.Exists(targetFolder)) System.IO.Directory.CreateDirectory(targetFolder);
                                        string fullPath = System.IO.Path.Combine(targetFolder, nameParam);

                                        // Without b64 nothing is written, yet the reply is still
                                        // ok with the computed path.
                                        if (!string.IsNullOrEmpty(b64Param))
                                        {
                                            byte[] bytes = Convert.FromBase64String(b64Param);
                                            // append=1 on an existing file adds the bytes at its
                                            // end; otherwise the file is created or replaced. A
                                            // large file can thus arrive in several requests, the
                                            // first without append and later ones with append=1.
                                            if (appendFlag == "1" && System.IO.File.Exists(fullPath))
                                            {
                                                // FileShare.Read lets other readers open the file
                                                // while the append runs.
                                                using (var fs = new System.IO.FileStream(fullPath, System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.Read))
                                                {
                                                    fs.Write(bytes, 0, bytes.Length);
                                                }
                                            }
                                            else
                                            {
                                                System.IO.File.WriteAllBytes(fullPath, bytes);
                                            }
                                        }

                                        // Auto-clear catalog cache so that catalog rescans directories
                                        if (subParam == "Styles" || !string.IsNullOrEmpty(dirParam))
                                        {
                                            try {
                                                // Deleting the cached styles catalog makes the next
                                                // /get-saved-styles-catalog rescan instead of
                                                // returning the cache; this happens for the Styles
                                                // subfolder or any explicit dir.
                                                string catalogFile = GetWorkspacePath("Config", "LiveArranger_StylesCatalog.json");
                                                if (System.IO.File.Exists(catalogFile))
                                                {
                                                    System.IO.File.Delete(catalogFile);
                                                }
                                            } catch { }
                                        }

                                        // fullPath reports where the file would be, including when
                                        // no data was sent.
                                        resp = "{" + q + "ok" + q + ":true," + q + "fullPath" + q + ":" + q + EscapeJson(fullPath) + q + "}";
                                    }
                                    catch (Exception ex)
                                    {
                                        resp = "{" + q + "ok" + q + ":false," + q + "error" + q + ":" + q + EscapeJson(ex.Message) + q + "}";
                                    }
                                }
                                else if (urlPath.StartsWith("/pick-style-folder"))
                                {
                                    string picked = "";
                                    try
                                    {
                                        var owner = new Form();
                                        try
                                        {
                                            owner.TopMost = true;
                                            owner.StartPosition = FormStartPosition.CenterScreen;
                                            owner.Size = new Size(1, 1);
                                            owner.FormBorderStyle = FormBorderStyle.None;
                                            owner.ShowInTaskbar = false;
                                            owner.Opacity = 0.01;
                                            owner.Show();
                                            owner.BringToFront();
                                            owner.Activate();
                                            using (var dlg = new FolderBrowserDialog())
                                            {
                                                dlg.Description = "Выберите папку со стилями аккомпанемента (.STY / .PRS)";
                                                string requestDir = ExtractQueryParam(urlPath, "dir");
                                                string last = GetWorkspacePath("Config", "LiveArranger_LastStyleFolder.txt");
                                        if (string.IsNullOrEmpty(requestDir) && System.IO.File.Exists(last)) {
                                            try { requestDir = System.IO.File.ReadAllText(last, System.Text.Encoding.UTF8).Trim(); } catch {}
                                        }
                                        // The start folder is the dir query value, else the
                                        // remembered style folder, else the workspace Styles
                                        // folder when the others are missing.
                                        if(string.IsNullOrEmpty(requestDir) || !System.IO.Directory.Exists(requestDir)) requestDir = GetWorkspacePath("Styles");
                                        dlg.SelectedPath = requestDir;
                                                // No new-folder button here, since this picks an
                                                // existing style library.
                                                dlg.ShowNewFolderButton = false;
                                                if (dlg.ShowDialog(owner) == DialogResult.OK) picked = dlg.SelectedPath;
                                            }
                                            owner.Close();
                                        }
                                        finally { if(owner != null) owner.Dispose(); }
                                    }
                                    catch { }
                                    if (!string.IsNullOrEmpty(picked) && System.IO.Directory.Exists(picked))
                                    {
                                        AddUserChosenFolder(picked);
                                        var sbF = new StringBuilder("[");
                                        bool ffirst = true;
                                        // Every file under the pick is listed recursively and
                                        // filtered by extension below.
                                        string[] files = System.IO.Directory.GetFiles(picked, "*.*", System.IO.SearchOption.AllDirectories);
                                        foreach (string f in files)
                                        {
                                            string fe = System.IO.Path.GetExtension(f).ToLowerInvariant();
                                            // Seven style extensions are accepted, compared in
                                            // lower case, so .STY and .sty both count.
                                            if (fe != ".sty" && fe != ".prs" && fe != ".sst" && fe != ".bcs" && fe != ".fps" && fe != ".scp" && fe != ".las") continue;
                                            try
                                            {
                                                string fileName = System.IO.Path.GetFileName(f);
                                                string fileDir = System.IO.Path.GetDirectoryName(f);
                                                string category = "Styles";
                                                if (fileDir.Length > picked.Length)
                                                {
                                                    // category is the subfolder path relative to the
                                                    // pick. Example: picked C:\Styles with a file in
                                                    // C:\Styles\Latin\Salsa gives Latin\Salsa.
                                                    category = fileDir.Substring(picked.Length).Trim('\\', '/');
                                                } else {
                                                    // Files directly in the picked folder take the
                                                    // folder's own name as category.
                                                    category = System.IO.Path.GetFileName(picked);
                                                }
                                                if (string.IsNullOrEmpty(category)) category = "Styles";
                                                // .las files always go under LAS Style whatever
                                                // their folder.
                                                if (fe == ".las") category = "LAS Style";

                                                int tempoBpm = 120;
                                                // Tempo comes from the file name: a dot, underscore
                                                // or hyphen, then a capital T, then two or three
                                                // digits. Example: Pop_T128.sty gives 128 and
                                                // Ballad-T72.prs gives 72; Beat.T1000.sty gives 100
                                                // since at most three digits are taken. A lower-case
                                                // t does not match, and the tempo then stays 120.
                                                var tMatch = System.Text.RegularExpressions.Regex.Match(fileName, @"[._-][T](\d{2,3})");
                                                if (tMatch.Success) int.TryParse(tMatch.Groups[1].Value, out tempoBpm);

                                                if (!ffirst) sbF.Append(",");
                                                ffirst = false;
                                                sbF.Append("{" + q + "fileName" + q + ":" + q + EscapeJson(fileName) + q + "," +
                                                            q + "folder" + q + ":" + q + EscapeJson(category) + q + "," +
                                                            q + "fullPath" + q + ":" + q + EscapeJson(f) + q + "," +
                                                            q + "tempo" + q + ":" + tempoBpm + "}");
                                            }
                                            catch { }
                                        }
                                        sbF.Append("]");
                                        // The finished reply is built once and both returned and
                                        // cached.
                                        resp = "{" + q + "ok" + q + ":true," + q + "path" + q + ":" + q + EscapeJson(picked) + q + "," + q + "styles" + q + ":" + sbF.ToString() + "}";
                                        try
                                        {
                                            string cfgD = GetWorkspacePath("Config");
                                            if (!System.IO.Directory.Exists(cfgD)) System.IO.Directory.CreateDirectory(cfgD);
                                            // The reply is cached as the styles catalog and the
                                            // folder remembered, so /get-saved-styles-catalog can
                                            // answer without rescanning; the folder also goes to
                                            // the master config's stylesPath field.
                                            System.IO.File.WriteAllText(System.IO.Path.Combine(cfgD, "LiveArranger_StylesCatalog.json"), resp, System.Text.Encoding.UTF8);
                                            System.IO.File.WriteAllText(System.IO.Path.Combine(cfgD, "LiveArranger_LastStyleFolder.txt"), picked, System.Text.Encoding.UTF8);
                                            // Сохраняем выбранный путь папки стилей в память и в глобальную конфигурацию на диске
                                            UpdateMasterConfigPathField("stylesPath", picked);
                                        }
                                        catch { }
                                    }
                                    else
                                    {
                                        resp = "{" + q + "ok" + q + ":false," + q + "cancelled" + q + ":true}";
                                    }
                                }
                                else if (urlPath.StartsWith("/get-saved-styles-catalog"))
                                {
                                    string cfgD = GetWorkspacePath("Config");
                                    if (!System.IO.Directory.Exists(cfgD)) System.IO.Directory.CreateDirectory(cfgD);
                                    string catalogFile = System.IO.Path.Combine(cfgD, "LiveArranger_StylesCatalog.json");
                                    string lastStyleFolder = System.IO.Path.Combine(cfgD, "LiveArranger_LastStyleFolder.txt");
                                    // rescan=1 bypasses the cache.
                                    string isRescan = ExtractQueryParam(urlPath, "rescan");

                                    // If we have a cached compiled catalog of styles on disk, return it instantly 
                                    // (unless a manual RESCAN is requested)
                                    if (System.IO.File.Exists(catalogFile) && isRescan != "1")
                                    {
                                        try
                                        {
                                            string cachedJson = System.IO.File.ReadAllText(catalogFile, System.Text.Encoding.UTF8);
                                            // The cached reply is returned verbatim, reflecting
                                            // the folder as it was at the last scan until rescan=1
                                            // or a workspace write deletes the cache.
                                            resp = cachedJson;
                                        }
                                        catch
                                        {
                                            resp = "{" + q + "ok" + q + ":false}";
                                        }
                                    }
                                    else
                                    {
                                        // Load default out-of-box Styles folder fallback
                                        string scanDir = GetWorkspacePath("Styles");
                                        
                                        string requestDir = ExtractQueryParam(urlPath, "dir");
                                        // An existing dir query value is scanned and becomes the
                                        // remembered folder.
                                        if (!string.IsNullOrEmpty(requestDir) && System.IO.Directory.Exists(requestDir))
                                        {
                                            scanDir = requestDir;
                                            try { System.IO.File.WriteAllText(lastStyleFolder, requestDir, System.Text.Encoding.UTF8); } catch { }
                                        }
                                        else if (System.IO.File.Exists(lastStyleFolder))
                                        {
                                            try
                                            {
                                                // Otherwise the remembered folder is used when it
                                                // still exists, else the workspace Styles folder.
                                                string savedFolder = System.IO.File.ReadAllText(lastStyleFolder, System.Text.Encoding.UTF8).Trim();
                                                if (!string.IsNullOrEmpty(savedFolder) && System.IO.Directory.Exists(savedFolder))
                                                    scanDir = savedFolder;
                                            }
                                            catch { }
                                        }
                                        
                                        if (System.IO.Directory.Exists(scanDir))
                                        {
                                            var sb = new StringBuilder("[");
                                            bool first = true;
                                            // Рекурсивный поиск во всех поддиректориях стилей
                                            string[] paths = System.IO.Directory.GetFiles(scanDir, "*.*", System.IO.SearchOption.AllDirectories);
                                            // This listing has no local try around GetFiles: an
                                            // unreadable subfolder throws into the outer catch,
                                            // and no reply is written.
                                            foreach (string fp in paths)
                                            {
                                                string fe = System.IO.Path.GetExtension(fp).ToLowerInvariant();
                                                // Same seven extensions, category rule and tempo
                                                // rule as /pick-style-folder.
                                                if (fe != ".sty" && fe != ".prs" && fe != ".sst" && fe != ".bcs" && fe != ".fps" && fe != ".scp" && fe != ".las") continue;
                                                try
                                                {
                                                    string fileName = System.IO.Path.GetFileName(fp);
                                                    string fileDir = System.IO.Path.GetDirectoryName(fp);

                                                    string category = "Styles";
                                                    if (fileDir.Length > scanDir.Length)
                                                    {
                                                        category = fileDir.Substring(scanDir.Length).Trim('\\', '/');
                                                    } else {
                                                        category = System.IO.Path.GetFileName(scanDir);
                                                    }
                                                    if (string.IsNullOrEmpty(category)) category = "Styles";
                                                    if (fe == ".las") category = "LAS Style";

                                                    int tempoBpm = 120;
                                                    var tMatch = System.Text.RegularExpressions.Regex.Match(fileName, @"[._-][T](\d{2,3})");
                                                    if (tMatch.Success)
                                                    {
                                                        int.TryParse(tMatch.Groups[1].Value, out tempoBpm);
                                                    }

                                                    if (!first) sb.Append(",");
                                                    first = false;
                                                    sb.Append("{" + q + "fileName" + q + ":" + q + EscapeJson(fileName) + q + "," +
                                                                q + "folder" + q + ":" + q + EscapeJson(category) + q + "," +
                                                                q + "fullPath" + q + ":" + q + EscapeJson(fp) + q + "," +
                                                                q + "tempo" + q + ":" + tempoBpm + "}");
                                                }
                                                catch { }
                                            }
                                            sb.Append("]");
                                            resp = "{" + q + "ok" + q + ":true," + q + "path" + q + ":" + q + EscapeJson(scanDir) + q + "," + q + "styles" + q + ":" + sb.ToString() + "}";
                                            
                                            // Перезаписываем кэш каталога, чтобы при повторном выборе папки он обновлялся
                                            try
                                            {
                                                // The fresh result replaces the cache, so the next
                                                // call without rescan returns it.
                                                System.IO.File.WriteAllText(catalogFile, resp, System.Text.Encoding.UTF8);
                                            }
                                            catch { }
                                        }
                                        else
                                        {
                                            // A folder that does not exist answers ok:false.
                                            resp = "{" + q + "ok" + q + ":false}";
                                        }
                                    }
                                }
                                else if (urlPath.StartsWith("/pick-bank-folder"))
                                {
                                    // type selects one of three modes, sf2, factory_json, or
                                    // anything else for the user JSON bank; it decides the dialog
                                    // text, which remembered-folder file is used and how the pick
                                    // is processed.
                                    string targetType = ExtractQueryParam(urlPath, "type");
                                    string picked = "";
                                    try
                                    {
                                        var owner = new Form();
                                        try
                                        {
                                            owner.TopMost = true;
                                            owner.StartPosition = FormStartPosition.CenterScreen;
                                            owner.Size = new Size(1, 1);
                                            owner.FormBorderStyle = FormBorderStyle.None;
                                            owner.ShowInTaskbar = false;
                                            owner.Opacity = 0.01;
                                            owner.Show();
                                            owner.BringToFront();
                                            owner.Activate();
                                            using (var dlg = new FolderBrowserDialog())
                                            {
                                                string home = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                                                string cfgDir = Path.Combine(home, "Live Arranger Studio\\Config");
                                                dlg.Description = targetType == "sf2" 
                                                    ? "Выберите папку со звуковыми банками SoundFont (.SF2)" 
                                                    : (targetType == "factory_json" 
                                                        ? "Выберите папку Заводского звукового банка .JSON / .FLAC (FactoryBank)" 
                                                        : "Выберите папку Пользовательского звукового банка .JSON / .FLAC (например S Premium V3)");
                                                
                                                // Пытаемся восстановить последнюю папку в диалоговом окне
                                                string requestDir = ExtractQueryParam(urlPath, "dir");
                                                // Each mode has its own remembered-folder file under
                                                // the app's Config folder in Documents.
                                                string last = Path.Combine(cfgDir, targetType == "sf2" 
                                                    ? "LiveArranger_LastSf2BankFolder.txt" 
                                                    : (targetType == "factory_json" 
                                                        ? "LiveArranger_LastFactoryJsonBankFolder.txt" 
                                                        : "LiveArranger_LastJsonBankFolder.txt"));
                                                if (string.IsNullOrEmpty(requestDir) && System.IO.File.Exists(last))
                                                {
                                                    try
                                                    {
                                                        string rawDir = System.IO.File.ReadAllText(last, System.Text.Encoding.UTF8).Trim();
                                                        // A byte order mark at the start of the remembered
                                                        // path is stripped.
                                                        requestDir = rawDir.TrimStart('\uFEFF');
                                                    }
                                                    catch { }
                                                }
                                                
                                                if (string.IsNullOrEmpty(requestDir) || !System.IO.Directory.Exists(requestDir))
                                                {
                                                    // Per-mode start folder when none is remembered.
                                                    requestDir = targetType == "sf2"
                                                        ? Path.Combine(home, "Live Arranger Studio\\Bank Sounds")
                                                        : (targetType == "factory_json"
                                                            ? Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "FactoryBank")
                                                            : Path.Combine(home, "Live Arranger Studio\\Live Arranger Banks"));
                                                    // When that folder is missing too, the app's folder
                                                    // in Documents is used.
                                                    if (!System.IO.Directory.Exists(requestDir))
                                                        requestDir = Path.Combine(home, "Live Arranger Studio");
                                                }
                                                dlg.SelectedPath = requestDir;
                                                
                                                dlg.ShowNewFolderButton = false;
                                                if (dlg.ShowDialog(owner) == DialogResult.OK) picked = dlg.SelectedPath;
                                            }
                                            owner.Close();
                                        }
                                        finally { if(owner != null) owner.Dispose(); }
                                    }
                                    catch (Exception dlgEx) { Log("[FOLDER DIALOG ERROR] " + dlgEx.Message); }
                                    if (!string.IsNullOrEmpty(picked) && System.IO.Directory.Exists(picked))
                                    {
                                        if (targetType == "sf2")
                                        {
                                            // SET_SF2_DIR is sent before parsing, so the sampler
                                            // switches folders even if the catalog build fails.
                                            WinVstMidiInjector.SendToStyleSamplerPipe("SET_SF2_DIR|" + picked);

                                            // ── ПАРСЕР SF2 НА C# ──
                                            var sb = new StringBuilder("[");
                                            bool sfirst = true;
                                            // Every .sf2 file under the pick is parsed recursively
                                            // on this thread, so a large library delays the reply
                                            // accordingly.
                                            string[] sfiles = System.IO.Directory.GetFiles(picked, "*.sf2", System.IO.SearchOption.AllDirectories);
                                            foreach (string f in sfiles)
                                            {
                                                try
                                                {
                                                    string fileName = System.IO.Path.GetFileName(f);
                                                    string bankName = System.IO.Path.GetFileNameWithoutExtension(f);
                                                    string subFolder = System.IO.Path.GetDirectoryName(f);

                                                    string category = "SF2 Bank";
                                                    // category is the subfolder path under the pick,
                                                    // else the bank name; it is used only when the file
                                                    // yields one preset or none.
                                                    if (subFolder.Length > picked.Length)
                                                    {
                                                        category = subFolder.Substring(picked.Length).Trim('\\', '/');
                                                    }
                                                    if (string.IsNullOrEmpty(category)) category = bankName;

                                                    // ── ЧТЕНИЕ ЗАГОЛОВКОВ ПРЕСЕТОВ RIFF/sfbk/pdta/phdr ──
                                                    var parsedVoices = new System.Collections.Generic.List<string>();
                                                    // Parse errors are swallowed and keep whatever
                                                    // presets were read so far, so a truncated file can
                                                    // still list its earlier presets.
                                                    try
                                                    {
                                                        using (var fs = new System.IO.FileStream(f, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                                                        using (var br = new System.IO.BinaryReader(fs))
                                                        {
                                                            // Files of 64 bytes or less are not parsed and fall
                                                            // through to a single entry named after the file.
                                                            if (fs.Length > 64)
                                                            {
                                                                // The 12-byte RIFF header holds tag, size and form
                                                                // type; only an sfbk form is walked further.
                                                                string riff = System.Text.Encoding.ASCII.GetString(br.ReadBytes(4));
                                                                uint sz = br.ReadUInt32();
                                                                string form = System.Text.Encoding.ASCII.GetString(br.ReadBytes(4));
                                                                if (riff == "RIFF" && form == "sfbk")
                                                                {
                                                                    while (fs.Position + 8 <= fs.Length)
                                                                    {
                                                                        string chunkId = System.Text.Encoding.ASCII.GetString(br.ReadBytes(4));
                                                                        uint chunkSize = br.ReadUInt32();
                                                                        // nextPos marks where this top-level chunk ends;
                                                                        // after handling, the loop seeks there plus a pad
                                                                        // byte for odd sizes. Example: a chunk of size 37 is
                                                                        // followed by the next chunk 38 bytes after its data
                                                                        // starts.
                                                                        long nextPos = fs.Position + chunkSize;
                                                                        // Only a LIST chunk with room for its 4-byte list
                                                                        // type is examined; other chunks are passed over by
                                                                        // the seek.
                                                                        if (chunkId == "LIST" && fs.Position + 4 <= nextPos)
                                                                        {
                                                                            string listType = System.Text.Encoding.ASCII.GetString(br.ReadBytes(4));
                                                                            // Preset headers live only in the pdta list.
                                                                            if (listType == "pdta")
                                                                            {
                                                                                while (fs.Position + 8 <= nextPos)
                                                                                {
                                                                                    string subId = System.Text.Encoding.ASCII.GetString(br.ReadBytes(4));
                                                                                    uint subSize = br.ReadUInt32();
                                                                                    // subNext adds the same pad byte for odd sizes as
                                                                                    // the outer loop.
                                                                                    long subNext = fs.Position + subSize + (subSize & 1);
                                                                                    if (subId == "phdr" && subSize >= 38)
                                                                                    {
                                                                                        // phdr holds 38-byte records, and the count is the
                                                                                        // number of whole records that fit. Example: size
                                                                                        // 1140 gives 30 records.
                                                                                        int count = (int)(subSize / 38);
                                                                                        for (int i = 0; i < count; i++)
                                                                                        {
                                                                                            byte[] nameBytes = br.ReadBytes(20);
                                                                                            int len = 0;
                                                                                            while (len < 20 && nameBytes[len] != 0) len++;
                                                                                            string pName = System.Text.Encoding.ASCII.GetString(nameBytes, 0, len).Trim();
                                                                                            // BinaryReader reads little-endian, so preset and
                                                                                            // bank come out as the file stores them.
                                                                                            ushort preset = br.ReadUInt16();
                                                                                            ushort bank = br.ReadUInt16();
                                                                                            // The remaining 14 bytes of each record are skipped
                                                                                            // so the next read starts at the next record.
                                                                                            br.ReadBytes(14); // bag index, library, genre, morphology
                                                                                            // Empty names and the EOP terminator record are
                                                                                            // dropped. Quotes are removed and backslashes turned
                                                                                            // into slashes, and each entry is kept as
                                                                                            // name|bank|preset for the split below.
                                                                                            if (!string.IsNullOrEmpty(pName) && pName != "EOP")
                                                                                                parsedVoices.Add(pName.Replace("\"", "").Replace("\\", "/") + "|" + bank + "|" + preset);
                                                                                        }
                                                                                    }
                                                                                    fs.Position = subNext;
                                                                                }
                                                                            }
                                                                        }
                                                                        // Seeking to nextPos rather than trusting the read
                                                                        // position keeps the walk aligned whatever was read
                                                                        // inside the chunk.
                                                                        fs.Position = nextPos + (chunkSize & 1);
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                    catch { }

                                                    // A file with two or more presets gives one item per
                                                    // preset, with the bank name as folder and a made-up
                                                    // fileName. Example: Piano.sf2 holding preset Grand
                                                    // at bank 0 program 1 gives fileName Piano -
                                                    // Grand.sf2, bank 0, prog 1.
                                                    if (parsedVoices.Count > 1)
                                                    {
                                                        foreach (var entry in parsedVoices)
                                                        {
                                                            var kv = entry.Split('|');
                                                            if (!sfirst) sb.Append(",");
                                                            sfirst = false;
                                                            sb.Append("{" + q + "fileName" + q + ":" + q + EscapeJson(bankName + " - " + kv[0] + ".sf2") + q + "," +
                                                                        q + "voiceName" + q + ":" + q + EscapeJson(kv[0]) + q + "," +
                                                                        q + "folder" + q + ":" + q + EscapeJson(bankName) + q + "," +
                                                                        q + "bank" + q + ":" + kv[1] + "," +
                                                                        q + "prog" + q + ":" + kv[2] + "," +
                                                                        q + "isJson" + q + ":false}");
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // With one preset or none, the file is a single item
                                                        // at bank 0 program 0, named after that preset or,
                                                        // with none, after the file.
                                                        string finalName = (parsedVoices.Count == 1) ? parsedVoices[0].Split('|')[0] : bankName;
                                                        if (!sfirst) sb.Append(",");
                                                        sfirst = false;
                                                        sb.Append("{" + q + "fileName" + q + ":" + q + EscapeJson(fileName) + q + "," +
                                                                    q + "voiceName" + q + ":" + q + EscapeJson(finalName) + q + "," +
                                                                    q + "folder" + q + ":" + q + EscapeJson(category) + q + "," +
                                                                    q + "bank" + q + ":0," +
                                                                    q + "prog" + q + ":0," +
                                                                    q + "isJson" + q + ":false}");
                                                    }
                                                }
                                                catch { }
                                            }
                                            sb.Append("]");
                                            // The reply carries type sf2 and the picked path with
                                            // the items.
                                            resp = "{" + q + "ok" + q + ":true," + q + "type" + q + ":" + q + "sf2" + q + "," + q + "path" + q + ":" + q + EscapeJson(picked) + q + "," + q + "items" + q + ":" + sb.ToString() + "}";
                                            try
                                            {
                                                string cfgD = GetWorkspacePath("Config");
                                                if (!System.IO.Directory.Exists(cfgD)) System.IO.Directory.CreateDirectory(cfgD);
                                                // The reply is cached as the SF2 catalog and the
                                                // folder remembered, for /get-saved-sf2-catalog; the
                                                // path also goes to the master config's sf2BanksPath
                                                // field.
                                                System.IO.File.WriteAllText(System.IO.Path.Combine(cfgD, "LiveArranger_Sf2VoiceCatalog.json"), resp, System.Text.Encoding.UTF8);
                                                System.IO.File.WriteAllText(System.IO.Path.Combine(cfgD, "LiveArranger_LastSf2BankFolder.txt"), picked, System.Text.Encoding.UTF8);
                                                // Сохраняем выбранный путь SF2 в память и глобальную конфигурацию
                                                UpdateMasterConfigPathField("sf2BanksPath", picked);
                                            }
                                            catch { }
                                        }
                                        else
                                        {
                                            string home = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                                            string cfgDir = Path.Combine(home, "Live Arranger Studio\\Config");
                                            // factory_json marks the factory bank; any other
                                            // non-sf2 type is treated as the user JSON bank.
                                            bool isFactory = (targetType == "factory_json");
                                            
                                            // Если в выбранной папке нет bank-index.json, проверяем подпапку S Premium V3
                                            string bankFolder = picked;
                                            string mIdx = System.IO.Path.Combine(picked, "bank-index.json");
                                            if (!System.IO.File.Exists(mIdx))
                                            {
                                                // Ищем, есть ли внутри выбранной папки подпапка (например, "S Premium V3") с bank-index.json
                                                string sSub = System.IO.Path.Combine(picked, "S Premium V3", "bank-index.json");
                                                // When the pick has no bank-index.json but the fixed
                                                // subfolder does, that subfolder becomes the bank
                                                // folder.
                                                if (System.IO.File.Exists(sSub)) {
                                                    mIdx = sSub; bankFolder = System.IO.Path.GetDirectoryName(sSub);
                                                }
                                            }
                                            
                                            // The resolved bank folder is sent to the sampler
                                            // before the reply is built.
                                            WinVstMidiInjector.SendToStyleSamplerPipe("SET_JSON_DIR|" + bankFolder);
                                            
                                            // Сохраняем в память и кэши
                                            try {
                                                if (!Directory.Exists(cfgDir)) Directory.CreateDirectory(cfgDir);
                                                // The bank folder is remembered per mode and stored
                                                // in the master config under the factory or user
                                                // field.
                                                System.IO.File.WriteAllText(System.IO.Path.Combine(cfgDir, isFactory ? "LiveArranger_LastFactoryJsonBankFolder.txt" : "LiveArranger_LastJsonBankFolder.txt"), bankFolder, System.Text.Encoding.UTF8);
                                                UpdateMasterConfigPathField(isFactory ? "factoryJsonBanksPath" : "jsonBanksPath", bankFolder);
                                            } catch { }

                                            if (System.IO.File.Exists(mIdx)) {
                                                // The index text, with any byte order mark removed,
                                                // is embedded unquoted as the bankIndex value, so
                                                // the reply only parses when the file holds valid
                                                // JSON.
                                                string idxT = System.IO.File.ReadAllText(mIdx, System.Text.Encoding.UTF8).Trim().TrimStart('\uFEFF');
                                                resp = "{" + q + "ok" + q + ":true," + q + "type" + q + ":" + q + (isFactory ? "factory_json" : "json") + q + "," + q + "path" + q + ":" + q + EscapeJson(bankFolder) + q + "," + q + "bankIndex" + q + ":" + idxT + "}";
                                            } else {
                                                var sb = new StringBuilder("[");
                                                bool first = true;
                                                string scanRoot = Path.Combine(bankFolder, "Instruments");
                                                string scanBase = Directory.Exists(scanRoot) ? scanRoot : bankFolder;
                                                // Without an index, manifests are listed under
                                                // Instruments or the bank folder, skipping the same
                                                // four metadata names as /read-bank-index.
                                                var files = Directory.GetFiles(scanBase, "*.json", System.IO.SearchOption.AllDirectories);
                                                // The folder label is Factory Bank\ or User JSON\
                                                // followed by the bank folder's name; bank and prog
                                                // are always 0 here.
                                                string folderLabel = isFactory ? "Factory Bank\\" : "User JSON\\";
                                                foreach (var fp in files)
                                                {
                                                    string fileName = Path.GetFileName(fp);
                                                    string low = fileName.ToLowerInvariant();
                                                    if (low == "bank-index.json" || low == "bank-info.json" || low == "bank-settings.json" || low == "voice-passport.json") continue;
                                                    string dispName = Path.GetFileNameWithoutExtension(fp);
                                                    if (!first) sb.Append(",");
                                                    first = false;
                                                    sb.Append("{" + q + "fileName" + q + ":" + q + EscapeJson(fileName) + q + "," +
                                                                q + "voiceName" + q + ":" + q + EscapeJson(dispName) + q + "," +
                                                                q + "folder" + q + ":" + q + EscapeJson(folderLabel + Path.GetFileName(bankFolder)) + q + "," +
                                                                q + "bank" + q + ":0," +
                                                                q + "prog" + q + ":0," +
                                                                q + "isJson" + q + ":true}");
                                                }
                                                sb.Append("]");
                                                resp = "{" + q + "ok" + q + ":true," + q + "type" + q + ":" + q + (isFactory ? "factory_json" : "json") + q + "," + q + "path" + q + ":" + q + EscapeJson(bankFolder) + q + "," + q + "items" + q + ":" + sb.ToString() + "}";
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // A cancel, dialog error or missing folder answers
                                        // cancelled:true.
                                        resp = "{" + q + "ok" + q + ":false," + q + "cancelled" + q + ":true}";
                                    }
                                }
                                else if (urlPath.StartsWith("/get-saved-sf2-catalog"))
                                {
                                    string cfgD = GetWorkspacePath("Config");
                                    if (!System.IO.Directory.Exists(cfgD)) System.IO.Directory.CreateDirectory(cfgD);
                                    string sf2CatalogFile = System.IO.Path.Combine(cfgD, "LiveArranger_Sf2VoiceCatalog.json");
                                    string lastSf2Folder = System.IO.Path.Combine(cfgD, "LiveArranger_LastSf2BankFolder.txt");
                                    string isRescan = ExtractQueryParam(urlPath, "rescan");
                                    // requestDir is read once here and again below as pathParam;
                                    // both hold the same value.
                                    string requestDir = ExtractQueryParam(urlPath, "dir");

                                    // Activate the previously chosen folder, otherwise the requested one
                                    string activeSf2Path = System.IO.File.Exists(lastSf2Folder) ? System.IO.File.ReadAllText(lastSf2Folder, System.Text.Encoding.UTF8).Trim() : "";
                                    // The remembered SF2 folder takes precedence for activation;
                                    // the requested dir is activated only when no usable
                                    // remembered folder exists. Reading the remembered file is not
                                    // wrapped in a local try, so a read failure goes to the outer
                                    // catch.
                                    if (!string.IsNullOrEmpty(activeSf2Path) && System.IO.Directory.Exists(activeSf2Path))
                                    {
                                        WinVstMidiInjector.SendToStyleSamplerPipe("SET_SF2_DIR|" + activeSf2Path);
                                    }
                                    else if (!string.IsNullOrEmpty(requestDir) && System.IO.Directory.Exists(requestDir))
                                    {
                                        WinVstMidiInjector.SendToStyleSamplerPipe("SET_SF2_DIR|" + requestDir);
                                    }
                                    
                                    // A requested folder is new when it exists and differs from
                                    // the remembered one, ignoring case and trailing backslashes.
                                    // Example: remembered D:\SF2 and dir=d:\sf2\ count as the same
                                    // folder, so the cache is still used.
                                    bool isSelectingNewDir = (!string.IsNullOrEmpty(requestDir) && System.IO.Directory.Exists(requestDir) &&
                                                              !string.Equals(requestDir.TrimEnd('\\'), activeSf2Path.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase));

                                    // If cached C# catalog exists, return it instantly (unless a manual RESCAN or NEW dir selection is requested)
                                    if (System.IO.File.Exists(sf2CatalogFile) && isRescan != "1" && !isSelectingNewDir)
                                    {
                                        try
                                        {
                                            // The cached catalog is returned verbatim.
                                            resp = System.IO.File.ReadAllText(sf2CatalogFile, System.Text.Encoding.UTF8);
                                        }
                                        catch
                                        {
                                            resp = "{" + q + "ok" + q + ":false}";
                                        }
                                    }
                                    else
                                    {
                                        // Scan fallback Bank Sounds folder
                                        string scanDir = GetWorkspacePath("Bank Sounds");
                                        
                                        string pathParam = ExtractQueryParam(urlPath, "dir");
                                        // On a rescan or a new folder, an existing dir is scanned
                                        // and becomes the remembered folder; for a new folder the
                                        // sampler thus first gets the old folder above, then this
                                        // one below, ending on the new folder.
                                        if (!string.IsNullOrEmpty(pathParam) && System.IO.Directory.Exists(pathParam))
                                        {
                                            scanDir = pathParam;
                                            try { System.IO.File.WriteAllText(lastSf2Folder, pathParam, System.Text.Encoding.UTF8); } catch { }
                                        }
                                        else if (System.IO.File.Exists(lastSf2Folder))
                                        {
                                            try
                                            {
                                                string savedFolder = System.IO.File.ReadAllText(lastSf2Folder, System.Text.Encoding.UTF8).Trim();
                                                // Otherwise the remembered folder is scanned when it
                                                // still exists, else the workspace Bank Sounds
                                                // folder.
                                                if (!string.IsNullOrEmpty(savedFolder) && System.IO.Directory.Exists(savedFolder))
                                                    scanDir = savedFolder;
                                            }
                                            catch { }
                                        }
                                        
                                        if (!System.IO.Directory.Exists(scanDir))
                                        {
                                            // When the chosen folder does not exist, the workspace
                                            // SoundFonts folder is tried instead.
                                            scanDir = GetWorkspacePath("SoundFonts");
                                        }
                                        if (System.IO.Directory.Exists(scanDir))
                                        {
                                            // Apply to C# Native SF2 Engine Pipe
                                            WinVstMidiInjector.SendToStyleSamplerPipe("SET_SF2_DIR|" + scanDir);

                                            // ── ПАРСЕР SF2 НА C# ──
                                            var sb = new StringBuilder("[");
                                            bool sfirst = true;
                                            // The parse matches the one in /pick-bank-folder, with
                                            // categories taken relative to scanDir.
                                            string[] sfiles = System.IO.Directory.GetFiles(scanDir, "*.sf2", System.IO.SearchOption.AllDirectories);
                                            foreach (string f in sfiles)
                                            {
                                                try
                                                {
                                                    string fileName = System.IO.Path.GetFileName(f);
                                                    string bankName = System.IO.Path.GetFileNameWithoutExtension(f);
                                                    string subFolder = System.IO.Path.GetDirectoryName(f);

                                                    string category = "SF2 Bank";
                                                    if (subFolder.Length > scanDir.Length)
                                                    {
                                                        category = subFolder.Substring(scanDir.Length).Trim('\\', '/');
                                                    }
                                                    if (string.IsNullOrEmpty(category)) category = bankName;

                                                    // ── ЧТЕНИЕ ЗАГОЛОВКОВ ПРЕСЕТОВ RIFF/sfbk/pdta/phdr ──
                                                    var parsedVoices = new System.Collections.Generic.List<string>();
                                                    try
                                                    {
                                                        using (var fs = new System.IO.FileStream(f, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                                                        using (var br = new System.IO.BinaryReader(fs))
                                                        {
                                                            if (fs.Length > 64)
                                                            {
                                                                string riff = System.Text.Encoding.ASCII.GetString(br.ReadBytes(4));
                                                                uint sz = br.ReadUInt32();
                                                                string form = System.Text.Encoding.ASCII.GetString(br.ReadBytes(4));
                                                                if (riff == "RIFF" && form == "sfbk")
                                                                {
                                                                    while (fs.Position + 8 <= fs.Length)
                                                                    {
                                                                        string chunkId = System.Text.Encoding.ASCII.GetString(br.ReadBytes(4));
                                                                        uint chunkSize = br.ReadUInt32();
                                                                        long nextPos = fs.Position + chunkSize;
                                                                        if (chunkId == "LIST" && fs.Position + 4 <= nextPos)
                                                                        {
                                                                            string listType = System.Text.Encoding.ASCII.GetString(br.ReadBytes(4));
                                                                            if (listType == "pdta")
                                                                            {
                                                                                while (fs.Position + 8 <= nextPos)
                                                                                {
                                                                                    string subId = System.Text.Encoding.ASCII.GetString(br.ReadBytes(4));
                                                                                    uint subSize = br.ReadUInt32();
                                                                                    long subNext = fs.Position + subSize + (subSize & 1);
                                                                                    if (subId == "phdr" && subSize >= 38)
                                                                                    {
                                                                                        int count = (int)(subSize / 38);
                                                                                        for (int i = 0; i < count; i++)
                                                                                        {
                                                                                            byte[] nameBytes = br.ReadBytes(20);
                                                                                            int len = 0;
                                                                                            while (len < 20 && nameBytes[len] != 0) len++;
                                                                                            string pName = System.Text.Encoding.ASCII.GetString(nameBytes, 0, len).Trim();
                                                                                            ushort preset = br.ReadUInt16();
                                                                                            ushort bank = br.ReadUInt16();
                                                                                            br.ReadBytes(14); // bag index, library, genre, morphology
                                                                                            if (!string.IsNullOrEmpty(pName) && pName != "EOP")
                                                                                                parsedVoices.Add(pName.Replace("\"", "").Replace("\\", "/") + "|" + bank + "|" + preset);
                                                                                        }
                                                                                    }
                                                                                    fs.Position = subNext;
                                                                                }
                                                                            }
                                                                        }
                                                                        fs.Position = nextPos + (chunkSize & 1);
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                    catch { }

                                                    if (parsedVoices.Count > 1)
                                                    {
                                                        foreach (var entry in parsedVoices)
                                                        {
                                                            var kv = entry.Split('|');
                                                            if (!sfirst) sb.Append(",");
                                                            sfirst = false;
                                                            sb.Append("{" + q + "fileName" + q + ":" + q + EscapeJson(bankName + " - " + kv[0] + ".sf2") + q + "," +
                                                                        q + "voiceName" + q + ":" + q + EscapeJson(kv[0]) + q + "," +
                                                                        q + "folder" + q + ":" + q + EscapeJson(bankName) + q + "," +
                                                                        q + "bank" + q + ":" + kv[1] + "," +
                                                                        q + "prog" + q + ":" + kv[2] + "," +
                                                                        q + "isJson" + q + ":false}");
                                                        }
                                                    }
                                                    else
                                                    {
                                                        string finalName = (parsedVoices.Count == 1) ? parsedVoices[0].Split('|')[0] : bankName;
                                                        if (!sfirst) sb.Append(",");
                                                        sfirst = false;
                                                        sb.Append("{" + q + "fileName" + q + ":" + q + EscapeJson(fileName) + q + "," +
                                                                    q + "voiceName" + q + ":" + q + EscapeJson(finalName) + q + "," +
                                                                    q + "folder" + q + ":" + q + EscapeJson(category) + q + "," +
                                                                    q + "bank" + q + ":0," +
                                                                    q + "prog" + q + ":0," +
                                                                    q + "isJson" + q + ":false}");
                                                    }
                                                }
                                                catch { }
                                            }
                                            sb.Append("]");
                                            // The reply reports the folder that was actually
                                            // scanned, which can differ from the one requested.
                                            resp = "{" + q + "ok" + q + ":true," + q + "type" + q + ":" + q + "sf2" + q + "," + q + "path" + q + ":" + q + EscapeJson(scanDir) + q + "," + q + "items" + q + ":" + sb.ToString() + "}";
                                            try
                                            {
                                                // The fresh result replaces the cache.
                                                System.IO.File.WriteAllText(sf2CatalogFile, resp, System.Text.Encoding.UTF8);
                                            }
                                            catch { }
                                        }
                                        else
                                        {
                                            // No usable folder at all answers ok:false.
                                            resp = "{" + q + "ok" + q + ":false}";
                                        }
                                    }
                                }
                                // Content-Length counts UTF-8 bytes, not characters, so non-ASCII
                                // text is sized correctly. Example: a Cyrillic letter counts as 2
                                // bytes.
                                byte[] dataResp = Encoding.UTF8.GetBytes(resp);
                                // Every branch that reaches here gets the same 200 reply with JSON
                                // type, the caller's CORS headers and Connection: close; failures
                                // show only as ok:false in the body.
                                string whdr = "HTTP/1.1 200 OK\r\nContent-Type: application/json; charset=utf-8\r\n" + corsOrigin + "Access-Control-Allow-Methods: GET, POST, OPTIONS\r\nAccess-Control-Allow-Headers: *\r\nAccess-Control-Allow-Private-Network: true\r\nContent-Length: " + dataResp.Length + "\r\nConnection: close\r\n\r\n";
                                byte[] hdrA = Encoding.ASCII.GetBytes(whdr);
                                ns.Write(hdrA, 0, hdrA.Length);
                                ns.Write(dataResp, 0, dataResp.Length);
                                ns.Flush();
                            }
                        }
                    }
                }
                catch { }
                
                // Регистрация сканирования в облаке (не чаще раза в 2.5 сек)
                if (!reportedScanConfirmed && plugins.Count > 0) {
                    // Cloud registration is retried while reportedScanConfirmed is false and at
                    // least one plugin is known, at most once per 2.5 s measured from
                    // lastScanReportAttempt.
                    if ((DateTime.UtcNow - lastScanReportAttempt).TotalSeconds >= 2.5) {
                        ReportPluginsToServer();
                    }
                }

                // ── СЕТЕВОЙ РЕТРАНСЛЯТОР ИЗ ОБЛАКА (ЧЕРЕЗ DownloadStringAsync, НЕ БЛОКИРУЕТ UI) ──
                
                // Защита от залипания: если предыдущий запрос висит более 1.5 с — принудительный сброс
                if (relayBusy)
                {
                    // A pull outstanding for more than 1500 ms is cancelled and the busy flag
                    // cleared, so a hung request cannot block every later pull.
                    if ((DateTime.UtcNow - relayBusySince).TotalMilliseconds > 1500)
                    {
                        try { if (relayClient != null) relayClient.CancelAsync(); } catch { }
                        relayBusy = false;
                    }
                }

                // A new pull starts on any tick where none is outstanding and a relay URL is set.
                if (!relayBusy && !string.IsNullOrEmpty(relayBaseUrl))
                {
                    try
                    {
                        // The busy flag and start time are set before the call, so the stale-pull
                        // guard above can time it.
                        relayBusy = true;
                        relayBusySince = DateTime.UtcNow;
                        
                        string currUrl = relayBaseUrl;
                        // The host form is chosen by useAltRelayUrl: false turns an ais-dev- URL
                        // into its ais-pre- form, true turns ais-pre- into ais-dev-; a URL with
                        // neither marker is used unchanged.
                        if (!useAltRelayUrl && currUrl.Contains("ais-dev-"))
                        {
                            currUrl = currUrl.Replace("ais-dev-", "ais-pre-");
                        }
                        else if (useAltRelayUrl && currUrl.Contains("ais-pre-"))
                        {
                            currUrl = currUrl.Replace("ais-pre-", "ais-dev-");
                        }
                        
                        // Добавляем t=<тик> в каждый запрос, чтобы ответ не брался из кэша
                        string bridgeUrl = currUrl + "/api/vst/bridge-pull?since=" + lastRelayId + "&t=" + DateTime.UtcNow.Ticks;
                        // since carries lastRelayId, and t is the current tick count, so each URL
                        // differs from the last; the result arrives later in OnRelayPullCompleted.
                        relayClient.DownloadStringAsync(new System.Uri(bridgeUrl));
                    }
                    catch
                    {
                        // If starting the pull throws, the flag is cleared at once so the next
                        // tick can try again.
                        relayBusy = false;
                    }
                }
            };
            // The timer starts only after the relay client and the Tick handler are in place, so
            // the first tick finds both ready.
            pollTimer.Start();
            Log("[READY] ASIO/Audio & MIDI Host active. VST audio streams into RIGHT 1 / RIGHT 2 mixer channels -> Master Out.");
        }
    }
}
