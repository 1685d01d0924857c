/*
 * Enumerates wave-out devices, MIDI ports and registry ASIO drivers through winmm P/Invoke and
 * registry reads, and turns them into display-name lists. It opens at most one hardware MIDI input
 * and one loopback MIDI output, and keeps both in static fields shared by every method. Each input
 * message is decoded in the winmm callback and then goes to a bounded concurrent queue and an
 * optional note callback. Pedal, wheel and bend data also go out as pipe messages through
 * WinVstMidiInjector. SyncHardwareAndVirtualMidiPorts (or its two wrappers) must run before
 * SendVirtualMidiNote can send, because only the sync sets the output handle; the filter, split
 * and channel fields are read at sync or send time.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace LiveArrangerNativeHost
{
    public static class WinMmMidiGrabber
    {
        /// <summary>
        /// Field order and the 32-character inline name must match the winmm capability struct
        /// exactly, or the marshaled name and later fields come back shifted; CharSet.Auto pairs it
        /// with the Unicode export on current Windows.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct MIDIINCAPS {
            public ushort wMid; public ushort wPid; public uint vDriverVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szPname; public uint dwSupport;
        }
        /// <summary>
        /// Same layout rule as MIDIINCAPS: the four ushort fields after the name must stay in this
        /// order for dwSupport to land correctly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct MIDIOUTCAPS {
            public ushort wMid; public ushort wPid; public uint vDriverVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szPname;
            public ushort wTechnology; public ushort wVoices; public ushort wNotes; public ushort wChannelMask; public uint dwSupport;
        }

        /// <summary>
        /// Every winmm call here returns an MMRESULT in which 0 means success; callers test for 0
        /// rather than catching exceptions.
        /// </summary>
        [DllImport("winmm.dll")] public static extern uint midiInGetNumDevs();
        [DllImport("winmm.dll", CharSet = CharSet.Auto)] public static extern uint midiInGetDevCaps(UIntPtr uDeviceID, out MIDIINCAPS lpMidiInCaps, uint cbMidiInCaps);
        /// <summary>
        /// With CALLBACK_FUNCTION, winmm calls dwCallback directly, so the delegate passed here
        /// must stay referenced for as long as the handle is open.
        /// </summary>
        [DllImport("winmm.dll")] public static extern uint midiInOpen(out IntPtr lphMidiIn, uint uDeviceID, MidiInProc dwCallback, IntPtr dwInstance, uint dwFlags);
        [DllImport("winmm.dll")] public static extern uint midiInStart(IntPtr hMidiIn);
        [DllImport("winmm.dll")] public static extern uint midiInReset(IntPtr hMidiIn);
        [DllImport("winmm.dll")] public static extern uint midiInStop(IntPtr hMidiIn);
        [DllImport("winmm.dll")] public static extern uint midiInClose(IntPtr hMidiIn);

        [DllImport("winmm.dll")] public static extern uint midiOutGetNumDevs();
        [DllImport("winmm.dll", CharSet = CharSet.Auto)] public static extern uint midiOutGetDevCaps(UIntPtr uDeviceID, out MIDIOUTCAPS lpMidiOutCaps, uint cbMidiOutCaps);
        [DllImport("winmm.dll")] public static extern uint midiOutOpen(out IntPtr lphMidiOut, uint uDeviceID, IntPtr dwCallback, IntPtr dwInstance, uint dwFlags);
        [DllImport("winmm.dll")] public static extern uint midiOutShortMsg(IntPtr hMidiOut, uint dwMsg);
        [DllImport("winmm.dll")] public static extern uint midiOutClose(IntPtr hMidiOut);

        /// <summary>
        /// Layout must match the winmm wave-out capability struct, including the reserved ushort,
        /// so that dwSupport is read from the right offset.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct WAVEOUTCAPS {
            public ushort wMid; public ushort wPid; public uint vDriverVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szPname;
            public uint dwFormats; public ushort wChannels; public ushort wReserved1;
            public uint dwSupport;
        }
        [DllImport("winmm.dll")] public static extern uint waveOutGetNumDevs();
        [DllImport("winmm.dll", CharSet = CharSet.Auto)] public static extern uint waveOutGetDevCaps(UIntPtr uDeviceID, out WAVEOUTCAPS pwoc, uint cbwoc);

        /// <summary>
        /// Values outside 0..127 yield "--" rather than throwing.
        /// </summary>
        public static string FormatNoteName(int midi) {
            if (midi < 0 || midi > 127) return "--";
            string[] names = { "C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B" };
            // The octave is midi/12 - 1, so 60 gives "C" + 4 = "C4", 0 gives "C-1" and 127 gives
            // "G9".
            return names[midi % 12] + ((midi / 12) - 1);
        }

        /// <summary>
        /// Case-insensitive substring test against a fixed word list; a null or empty name is never
        /// treated as loopback.
        /// </summary>
        private static bool IsVirtualLoopbackPort(string name) {
            if (string.IsNullOrEmpty(name)) return false;
            string lower = name.ToLowerInvariant();
            return lower.Contains("loopmidi") || lower.Contains("loopbe") || lower.Contains("virtual") || lower.Contains("yoke") || lower.Contains("bome") || lower.Contains("stage");
        }

        /// <summary>
        /// Returns the first wave-out device with a non-blank name. If there is none, it probes
        /// device ID uint.MaxValue (the wave mapper). It ends with a fixed literal, and also falls
        /// back to that literal when winmm throws.
        /// </summary>
        public static string GetDefaultMmeWaveOutDeviceName() {
            try {
                uint num = waveOutGetNumDevs();
                for (uint i = 0; i < num; i++) {
                    WAVEOUTCAPS woc;
                    if (waveOutGetDevCaps((UIntPtr)i, out woc, (uint)Marshal.SizeOf(typeof(WAVEOUTCAPS))) == 0 && !string.IsNullOrEmpty(woc.szPname) && !string.IsNullOrEmpty(woc.szPname.Trim())) {
                        return woc.szPname.Trim();
                    }
                }
                // Reached when there are no devices or all names are blank.
                WAVEOUTCAPS probedWoc;
                if (waveOutGetDevCaps((UIntPtr)uint.MaxValue, out probedWoc, (uint)Marshal.SizeOf(typeof(WAVEOUTCAPS))) == 0 && !string.IsNullOrEmpty(probedWoc.szPname) && !string.IsNullOrEmpty(probedWoc.szPname.Trim())) {
                    return probedWoc.szPname.Trim();
                }
            } catch {}
            // Exceptions such as a missing winmm are swallowed, so callers always get a non-empty
            // name.
            return "Microsoft Sound Mapper";
        }

        /// <summary>
        /// Maps saved or user-chosen output names onto plain MME names. The fallback is computed up
        /// front, so every call queries winmm even when the candidate is kept.
        /// </summary>
        public static string NormalizeWaveOutDeviceName(string candidate) {
            string fallback = GetDefaultMmeWaveOutDeviceName();
            if (string.IsNullOrEmpty(candidate)) return fallback;
            string trimmed = candidate.Trim();
            
            // Placeholders, the mapper name and primary DirectSound entries all collapse to the
            // current default device rather than being kept as names.
            if (string.IsNullOrEmpty(trimmed) || 
                trimmed.Equals("No Wave", StringComparison.OrdinalIgnoreCase) || 
                trimmed == "0" || 
                trimmed.Equals("Microsoft Sound Mapper", StringComparison.OrdinalIgnoreCase) || 
                trimmed.StartsWith("DS: Первичный", StringComparison.OrdinalIgnoreCase) || 
                trimmed.StartsWith("DS: Primary", StringComparison.OrdinalIgnoreCase)) 
            {
                return fallback;
            }
            // "DS: Speakers" becomes "Speakers", which matches the plain entry that
            // GetAllAudioOutputDevices lists first.
            if (trimmed.StartsWith("DS: ", StringComparison.OrdinalIgnoreCase)) {
                string baseName = trimmed.Substring(4).Trim();
                if (!string.IsNullOrEmpty(baseName)) return baseName;
            }
            return trimmed;
        }

        /// <summary>
        /// Builds one deduplicated list: plain MME names, then the same names prefixed "DS: ", then
        /// "ASIO: " entries; List.Contains keeps only the first occurrence of each string.
        /// </summary>
        public static System.Collections.Generic.List<string> GetAllAudioOutputDevices() {
            System.Collections.Generic.List<string> list = new System.Collections.Generic.List<string>();
            try {
                uint numDevs = waveOutGetNumDevs();
                for (uint i = 0; i < numDevs; i++) {
                    WAVEOUTCAPS woc;
                    if (waveOutGetDevCaps((UIntPtr)i, out woc, (uint)Marshal.SizeOf(typeof(WAVEOUTCAPS))) == 0 && !string.IsNullOrEmpty(woc.szPname)) {
                        string name = woc.szPname.Trim();
                        if (!string.IsNullOrEmpty(name) && !list.Contains(name)) list.Add(name);
                    }
                }
                // A second pass over the same device indices, so every "DS: " entry follows all
                // plain names.
                for (uint i = 0; i < numDevs; i++) {
                    WAVEOUTCAPS woc;
                    if (waveOutGetDevCaps((UIntPtr)i, out woc, (uint)Marshal.SizeOf(typeof(WAVEOUTCAPS))) == 0 && !string.IsNullOrEmpty(woc.szPname)) {
                        string name = "DS: " + woc.szPname.Trim();
                        if (!list.Contains(name)) list.Add(name);
                    }
                }
            } catch {}
            // Both the native and the 32-bit registry views are read, so a driver registered in
            // both appears once after deduplication.
            string[] asioRoots = { @"SOFTWARE\ASIO", @"SOFTWARE\WOW6432Node\ASIO" };
            foreach (string root in asioRoots) {
                try {
                    using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(root, false)) {
                        if (k != null) {
                            foreach (string keyName in k.GetSubKeyNames()) {
                                string displayName = keyName.Trim();
                                using (Microsoft.Win32.RegistryKey subK = k.OpenSubKey(keyName, false)) {
                                    if (subK != null) {
                                        object val = subK.GetValue("Description");
                                        // A non-blank Description value replaces the subkey name
                                        // as the label; otherwise the trimmed key name is used.
                                        if (val is string && !string.IsNullOrEmpty(((string)val).Trim())) displayName = ((string)val).Trim();
                                    }
                                }
                                string full = "ASIO: " + displayName;
                                if (!list.Contains(full)) list.Add(full);
                            }
                        }
                    }
                } catch {}
            }
            // Guarantees a non-empty list when nothing was found or everything threw.
            if (list.Count == 0) list.Add(GetDefaultMmeWaveOutDeviceName());
            return list;
        }

        /// <summary>
        /// Names are trimmed and appended in device-index order without deduplication, so two
        /// identical ports appear twice.
        /// </summary>
        public static System.Collections.Generic.List<string> GetMidiInDeviceNames() {
            System.Collections.Generic.List<string> list = new System.Collections.Generic.List<string>();
            try {
                uint num = midiInGetNumDevs();
                for (uint i = 0; i < num; i++) {
                    MIDIINCAPS caps;
                    if (midiInGetDevCaps((UIntPtr)i, out caps, (uint)Marshal.SizeOf(typeof(MIDIINCAPS))) == 0 && !string.IsNullOrEmpty(caps.szPname)) {
                        list.Add(caps.szPname.Trim());
                    }
                }
            } catch {}
            // Always the last entry. A filter starting with WEB_MIDI makes
            // SyncHardwareAndVirtualMidiPorts open no hardware input at all.
            list.Add("WEB_MIDI (Только через Браузер)");
            return list;
        }

        /// <summary>
        /// Incremented for every MIM_DATA message, including commands the callback does not
        /// otherwise handle.
        /// </summary>
        public static int TotalHwEventsReceived = 0;
        /// <summary>
        /// Holds at most one handle, because the sync opens only the first matching port; an empty
        /// list is what EnsureHardwareMidiOpen tests.
        /// </summary>
        private static System.Collections.Generic.List<IntPtr> openInputHandles = new System.Collections.Generic.List<IntPtr>();
        /// <summary>
        /// Keeps each callback delegate reachable so the garbage collector does not free it while
        /// winmm can still call it.
        /// </summary>
        private static System.Collections.Generic.List<MidiInProc> callbackRefs = new System.Collections.Generic.List<MidiInProc>();
        /// <summary>
        /// Opened once and reused across syncs; CloseHardwareMidiInputs does not touch it.
        /// </summary>
        private static IntPtr virtualMidiOutHandle = IntPtr.Zero;
        public static string DiscoveredVirtualMidiInName = "";
        public static string DiscoveredVirtualMidiOutName = "";
        
        /// <summary>
        /// SendVirtualMidiNote rejects any pitch at or below this value while SplitFilterEnabled is
        /// true.
        /// </summary>
        public static int CurrentSplitMidi = 54;
        public static bool SplitFilterEnabled = true;
        /// <summary>
        /// One-based; SendVirtualMidiNote clamps it into 0..15 after subtracting 1.
        /// </summary>
        public static int CurrentMidiChannel = 1;
        /// <summary>
        /// Matched case-insensitively against port names in both containment directions; empty or
        /// "all" accepts any port.
        /// </summary>
        public static string SelectedHardwareMidiInFilter = "Keystation 61 MK3";

        /// <summary>
        /// When no port matched the filter, every call re-enumerates and retries the open.
        /// </summary>
        public static void EnsureHardwareMidiOpen() {
            if (openInputHandles.Count == 0) SyncHardwareAndVirtualMidiPorts();
        }
        /// <summary>
        /// isCc is also true for pitch bend, which is marked by ccNum 224 with the low byte in
        /// pitch and the high byte in ccVal.
        /// </summary>
        public struct HwMidiEvent { public int pitch; public int vel; public bool isNoteOn; public int channel; public int ccNum; public int ccVal; public bool isCc; }
        /// <summary>
        /// Bounded to 256 entries by the callback, which drops the oldest events; a consumer may
        /// dequeue concurrently.
        /// </summary>
        public static ConcurrentQueue<HwMidiEvent> LiveHwMidiEvents = new ConcurrentQueue<HwMidiEvent>();
        public static System.Collections.Generic.List<string> OpenPortNames = new System.Collections.Generic.List<string>();
        public delegate void MidiInProc(IntPtr hMidiIn, uint wMsg, IntPtr dwInstance, UIntPtr dwParam1, UIntPtr dwParam2);
        private const uint CALLBACK_FUNCTION = 0x00030000;
        private const uint MIM_DATA = 0x3C3;
        /// <summary>
        /// Receives pitch, velocity (0 for any release) and the on/off flag, and is called on the
        /// winmm callback after the event is queued.
        /// </summary>
        public static Action<int, int, bool> OnRightHandHardwareMidiNote;

        /// <summary>
        /// Only short messages (MIM_DATA) are decoded; all others are ignored. The whole body is
        /// wrapped in try/catch so an exception never escapes into winmm.
        /// </summary>
        private static void HandleHardwareMidiCallback(IntPtr hMidiIn, uint wMsg, IntPtr dwInstance, UIntPtr dwParam1Ptr, UIntPtr dwParam2) {
            if (wMsg != MIM_DATA) return;
            try {
                // Status sits in the low byte and the two data bytes in bits 8 and 16. For
                // example, 0x00403C90 decodes to note-on, channel 1, pitch 60, velocity 64.
                uint dwParam = (uint)(dwParam1Ptr.ToUInt64() & 0xFFFFFFFF);
                int status = (int)(dwParam & 0xFF);
                int command = status & 0xF0;
                int channel = (status & 0x0F) + 1;
                int data1 = (int)((dwParam >> 8) & 0x7F);
                int data2 = (int)((dwParam >> 16) & 0x7F);

                TotalHwEventsReceived++;
                if (command == 0x90 || command == 0x80) {
                    int rawPitch = data1;
                    // A note-off keeps its pitch but reports velocity 0, and a note-on with
                    // velocity 0 counts as a release.
                    int rawVel = (command == 0x90) ? data2 : 0;
                    bool isNoteOn = (command == 0x90 && rawVel > 0);
                    
                    var evt = new HwMidiEvent { pitch = rawPitch, vel = rawVel, isNoteOn = isNoteOn, channel = channel, isCc = false };
                    LiveHwMidiEvents.Enqueue(evt);
                    // Trims after each enqueue so the queue never grows past 256 even when no one
                    // drains it.
                    HwMidiEvent discard; while (LiveHwMidiEvents.Count > 256) LiveHwMidiEvents.TryDequeue(out discard);
                    
                    // The delegate is copied by reference at call time; a handler swapped between
                    // the check and the call could still be invoked.
                    if (OnRightHandHardwareMidiNote != null) OnRightHandHardwareMidiNote(rawPitch, rawVel, isNoteOn);
                } else if (command == 0xB0) {
                    // Control Change
                    var evt = new HwMidiEvent { ccNum = data1, ccVal = data2, channel = channel, isCc = true };
                    LiveHwMidiEvents.Enqueue(evt);
                    HwMidiEvent discard; while (LiveHwMidiEvents.Count > 256) LiveHwMidiEvents.TryDequeue(out discard);

                    // Only CC1 and CC64 are forwarded, rebuilt with status 0xB0, so they always go
                    // out on channel 1 whatever channel they arrived on; other CCs are only
                    // queued.
                    if (data1 == 1) {
                        // Modulation Wheel
                        byte[] ccMsg = new byte[] { 0xB0, 0x01, (byte)data2 };
                        WinVstMidiInjector.SendMidiToChannelPipe("RIGHT1", ccMsg);
                        WinVstMidiInjector.SendMidiToChannelPipe("RIGHT2", ccMsg);
                        WinVstMidiInjector.SendToStyleSamplerPipe("MOD_WHEEL|0|" + data2.ToString());
                    } else if (data1 == 64) {
                        // Damper
                        byte[] sustainMsg = new byte[] { 0xB0, 0x40, (byte)data2 };
                        WinVstMidiInjector.SendMidiToChannelPipe("RIGHT1", sustainMsg);
                        WinVstMidiInjector.SendMidiToChannelPipe("RIGHT2", sustainMsg);
                    }
                } else if (command == 0xE0) {
                    // Pitch Bend
                    var evt = new HwMidiEvent { pitch = data1, ccNum = 224, ccVal = data2, channel = channel, isCc = true };
                    LiveHwMidiEvents.Enqueue(evt);
                    HwMidiEvent discard; while (LiveHwMidiEvents.Count > 256) LiveHwMidiEvents.TryDequeue(out discard);

                    byte[] bendMsg = new byte[] { 0xE0, (byte)data1, (byte)data2 };
                    WinVstMidiInjector.SendMidiToChannelPipe("RIGHT1", bendMsg);
                    WinVstMidiInjector.SendMidiToChannelPipe("RIGHT2", bendMsg);
                    
                    // The 14-bit value is LSB | MSB << 7, so data1 0 with data2 96 gives 12288,
                    // which normalizes to 0.5 and is sent as 1.0000 semitone.
                    int val = (data1 & 0x7F) | ((data2 & 0x7F) << 7);
                    // Centre (64, 0) is pinned to exactly 0; the full range maps to -1.0 through
                    // about +0.9999, and the result is clamped to ±2 semitones.
                    double normalized = (data2 == 64 && data1 == 0) ? 0.0 : ((val - 8192.0) / 8192.0);
                    double semitones = Math.Max(-2.0, Math.Min(2.0, normalized * 2.0));
                    WinVstMidiInjector.SendToStyleSamplerPipe("PITCH_BEND|0|" + semitones.ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture));
                }
            } catch {}
        }

        /// <summary>
        /// Resets, stops and closes each handle before the delegate references are dropped, so no
        /// callback can fire into a collected delegate.
        /// </summary>
        public static void CloseHardwareMidiInputs() {
            foreach (IntPtr hIn in openInputHandles) {
                try {
                    if (hIn != IntPtr.Zero) {
                        midiInReset(hIn);
                        midiInStop(hIn);
                        midiInClose(hIn);
                    }
                } catch {}
            }
            openInputHandles.Clear();
            // Safe to clear only after midiInClose above has returned for every handle.
            callbackRefs.Clear();
            OpenPortNames.Clear();
        }

        public static void OpenRightHandHardwareMidiInput() { SyncHardwareAndVirtualMidiPorts(); }

        /// <summary>
        /// Closes all inputs and then re-enumerates. Loopback ports are skipped, and only the first
        /// one's name is remembered, because the name is never reset. Only the first port that
        /// passes the filters is opened. A loopback output is opened only if none is held yet.
        /// </summary>
        public static void SyncHardwareAndVirtualMidiPorts() {
            try {
                CloseHardwareMidiInputs();
                uint numIn = midiInGetNumDevs();
                for (uint i = 0; i < numIn; i++) {
                    MIDIINCAPS caps;
                    if (midiInGetDevCaps((UIntPtr)i, out caps, (uint)Marshal.SizeOf(typeof(MIDIINCAPS))) == 0) {
                        string inName = (caps.szPname ?? "").Trim();
                        // Loopback inputs are never opened as hardware input, which keeps the host
                        // from receiving its own loopback output.
                        if (IsVirtualLoopbackPort(inName)) {
                            if (string.IsNullOrEmpty(DiscoveredVirtualMidiInName)) DiscoveredVirtualMidiInName = inName;
                            continue;
                        }
                        if (string.IsNullOrEmpty(inName) || inName.StartsWith("WEB_MIDI", StringComparison.OrdinalIgnoreCase)) continue;
                        // Skip MIDIIN2 ports unless the filter selects one.
                        if (inName.StartsWith("MIDIIN2", StringComparison.OrdinalIgnoreCase) && !(!string.IsNullOrEmpty(SelectedHardwareMidiInFilter) && SelectedHardwareMidiInFilter.StartsWith("MIDIIN2", StringComparison.OrdinalIgnoreCase)))
                            continue;
                        
                        // A WEB_MIDI filter makes matches false for every port, so no hardware
                        // input is opened.
                        bool isWeb = !string.IsNullOrEmpty(SelectedHardwareMidiInFilter) && SelectedHardwareMidiInFilter.StartsWith("WEB_MIDI", StringComparison.OrdinalIgnoreCase);
                        // Containment runs both ways: filter "Piano" matches port "Digital Piano",
                        // and port "USB" matches filter "USB Keyboard".
                        bool matches = !isWeb && (string.IsNullOrEmpty(SelectedHardwareMidiInFilter) || SelectedHardwareMidiInFilter.Equals("all", StringComparison.OrdinalIgnoreCase) || string.Equals(inName, SelectedHardwareMidiInFilter, StringComparison.OrdinalIgnoreCase) || inName.IndexOf(SelectedHardwareMidiInFilter, StringComparison.OrdinalIgnoreCase) >= 0 || SelectedHardwareMidiInFilter.IndexOf(inName, StringComparison.OrdinalIgnoreCase) >= 0);
                        if (matches && openInputHandles.Count == 0) {
                            MidiInProc cb = new MidiInProc(HandleHardwareMidiCallback);
                            IntPtr hIn;
                            // The device index is passed as the instance value. The port is
                            // started only after its handle and delegate are recorded, so a failed
                            // open leaves the lists untouched.
                            if (midiInOpen(out hIn, i, cb, (IntPtr)i, CALLBACK_FUNCTION) == 0 && hIn != IntPtr.Zero) {
                                callbackRefs.Add(cb); openInputHandles.Add(hIn); OpenPortNames.Add(inName); midiInStart(hIn);
                            }
                        }
                    }
                }
                // The first loopback output that opens successfully wins, and the loop breaks.
                if (virtualMidiOutHandle == IntPtr.Zero) {
                    uint numOut = midiOutGetNumDevs();
                    for (uint i = 0; i < numOut; i++) {
                        MIDIOUTCAPS caps;
                        if (midiOutGetDevCaps((UIntPtr)i, out caps, (uint)Marshal.SizeOf(typeof(MIDIOUTCAPS))) == 0 && IsVirtualLoopbackPort(caps.szPname)) {
                            IntPtr hOut;
                            if (midiOutOpen(out hOut, i, IntPtr.Zero, IntPtr.Zero, 0) == 0 && hOut != IntPtr.Zero) {
                                virtualMidiOutHandle = hOut; DiscoveredVirtualMidiOutName = caps.szPname; break;
                            }
                        }
                    }
                }
            } catch {}
        }

        /// <summary>
        /// Returns false when the note is in the split zone, no output is open or winmm throws; it
        /// returns true once the messages are sent.
        /// </summary>
        public static bool SendVirtualMidiNote(int midiPitch, int velocity, int durationMs) {
            // The split test runs on the unclamped pitch; with the default 54, pitch 54 is
            // rejected and 55 is sent.
            if (SplitFilterEnabled && midiPitch <= CurrentSplitMidi) return false;
            if (virtualMidiOutHandle == IntPtr.Zero) return false;
            try {
                int p = Math.Max(0, Math.Min(127, midiPitch));
                // With channel 3, pitch 60 and velocity 100, chZero is 2 and the note-on word is
                // 0x00643C92.
                int chZero = Math.Max(0, Math.Min(15, (CurrentMidiChannel) - 1));
                if (velocity <= 0) {
                    uint offMsg = (uint)(0x80 | chZero | (p << 8));
                    midiOutShortMsg(virtualMidiOutHandle, offMsg);
                    // On any channel other than 1, every note message is repeated on channel 1, so
                    // receivers listening there also see it.
                    if (chZero != 0) midiOutShortMsg(virtualMidiOutHandle, (uint)(0x80 | (p << 8)));
                    return true;
                }
                int v = Math.Max(1, Math.Min(127, velocity));
                uint onMsg = (uint)(0x90 | chZero | (p << 8) | (v << 16));
                midiOutShortMsg(virtualMidiOutHandle, onMsg);
                if (chZero != 0) midiOutShortMsg(virtualMidiOutHandle, (uint)(0x90 | (p << 8) | (v << 16)));
                // A positive duration schedules a matching note-off after a delay clamped to
                // 50..2500 ms; a duration of 0 or less leaves the note sounding until the caller
                // sends velocity 0.
                if (durationMs > 0) Task.Run(async () => { await Task.Delay(Math.Max(50, Math.Min(2500, durationMs))); uint offMsg = (uint)(0x80 | chZero | (p << 8)); try { midiOutShortMsg(virtualMidiOutHandle, offMsg); if (chZero != 0) midiOutShortMsg(virtualMidiOutHandle, (uint)(0x80 | (p << 8))); } catch {} });
                return true;
            } catch { return false; }
        }
    }
}
