/*
 * Recovers a human-readable preset name from a saved plugin state file. ExtractFromLiveStateFile
 * reads the file and first looks inside IEditController and IComponent tags, decoding each tag
 * body with the JUCE-style base64 decoder and passing the bytes to ExtractFromBinaryStream. If
 * neither tag yields a name, the whole file goes through the same routine. ExtractFromBinaryStream
 * tries an embedded ZIP, then a base64-wrapped deflate stream, then raw bytes as text, and each
 * text goes through ExtractFromTextPayload's ordered pattern list. CleanAndValidate screens every
 * candidate. Results are cached per path under a shared lock, and InvalidateCache drops one entry
 * or all of them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace LiveArrangerNativeHost {

public static class VstPresetExtractor {
    /// <summary>
    /// Indexed by character code below 128. The entry is the character's 6-bit value, or -1 for
    /// characters outside the alphabet, which the decoder skips.
    /// </summary>
    private static readonly int[] JuceB64Lookup = BuildLookup();
    private static readonly object CacheLock = new object();
    /// <summary>
    /// Maps a state file path to the fingerprint (size, write time, plugin name) its cached result
    /// was computed for. Path comparison ignores case.
    /// </summary>
    private static readonly Dictionary<string, string> StateCacheKey =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds the cached preset name for each path. It is only read when StateCacheKey's fingerprint
    /// still matches, and both dictionaries are changed together under CacheLock.
    /// </summary>
    private static readonly Dictionary<string, string> StateCacheVal =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public static void InvalidateCache(string stateFilePath) {
        lock (CacheLock) {
            // A null or empty path clears every cached entry rather than a single one.
            if (string.IsNullOrEmpty(stateFilePath)) {
                StateCacheKey.Clear();
                StateCacheVal.Clear();
            } else {
                StateCacheKey.Remove(stateFilePath);
                StateCacheVal.Remove(stateFilePath);
            }
        }
    }

    private static int[] BuildLookup() {
        var table = new int[128];
        for (int i = 0; i < 128; i++) table[i] = -1;
        // Each character's value is its position in this string, so '.' is 0 and '+' is 63.
        const string values = ".ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+";
        for (int i = 0; i < values.Length; i++) table[values[i]] = i;
        return table;
    }

    /// <summary>
    /// Advances idx past any non-alphabet or non-ASCII characters and returns the next 6-bit value.
    /// At the end of the string it returns 0, which zero-fills a trailing partial group.
    /// </summary>
    private static int NextJuceVal(string s, ref int idx) {
        while (idx < s.Length) {
            char c = s[idx++];
            if (c >= 128) continue;
            int v = JuceB64Lookup[c];
            if (v >= 0) return v;
        }
        return 0;
    }

    /// <summary>
    /// Expects "&lt;byteCount&gt;.&lt;payload&gt;" and returns exactly byteCount bytes. It returns
    /// null when the prefix is missing, is not a number, is zero or less, or is over 32 MiB.
    /// </summary>
    private static byte[] DecodeJuceBase64(string encoded) {
        if (string.IsNullOrEmpty(encoded)) return null;
        string trimmed = encoded.Trim();
        int dotAt = trimmed.IndexOf('.');
        if (dotAt <= 0) return null;

        int numBytes;
        if (!int.TryParse(trimmed.Substring(0, dotAt), out numBytes) || numBytes <= 0 || numBytes > 32 * 1024 * 1024) {
            return null;
        }

        var decoded = new byte[numBytes];
        int outIdx = 0;
        int parseIdx = dotAt + 1;
        // Four characters supply 24 bits with the first character in the lowest bits, emitted low
        // byte first. For a count of 4, the first group writes 3 bytes and the second writes only
        // 1. If the payload runs out early, the remaining bytes stay zero.
        while (outIdx < numBytes && parseIdx < trimmed.Length) {
            int a = NextJuceVal(trimmed, ref parseIdx);
            int b = NextJuceVal(trimmed, ref parseIdx);
            int c = NextJuceVal(trimmed, ref parseIdx);
            int d = NextJuceVal(trimmed, ref parseIdx);
            int packed = a | (b << 6) | (c << 12) | (d << 18);
            decoded[outIdx++] = (byte)(packed & 0xFF);
            if (outIdx < numBytes) decoded[outIdx++] = (byte)((packed >> 8) & 0xFF);
            if (outIdx < numBytes) decoded[outIdx++] = (byte)((packed >> 16) & 0xFF);
        }
        return decoded;
    }

    /// <summary>
    /// Returns the cleaned name, or "" when the candidate is rejected. Callers treat "" as "try the
    /// next source".
    /// </summary>
    public static string CleanAndValidate(string raw, string pluginName) {
        if (string.IsNullOrEmpty(raw)) return "";
        string v = raw
            .Replace("&amp;", "&")
            .Replace("&apos;", "'")
            .Replace("&quot;", "\"")
            .Replace("&lt;", "<")
            .Replace("&gt;", ">")
            .Replace("\r", " ")
            .Replace("\n", " ")
            .Replace("\t", " ")
            .Trim();
        while (v.Contains("  ")) v = v.Replace("  ", " ");
        // After the XML entities are unescaped and whitespace is collapsed, surrounding quotes and
        // separator punctuation are removed, so "\"Warm Pad\" -" becomes "Warm Pad".
        v = v.Trim('"', '\'', ' ', '-', ':', ';', '|');

        string[] extensions = { ".h2p", ".fxp", ".vstpreset", ".nki", ".nkm", ".patch", ".serum", ".ksd", ".syx", ".aag", ".phaseplant" };
        foreach (var ext in extensions) {
            // The length check keeps a name that is only an extension, or one character plus it,
            // intact. Every listed extension is tried in turn, so stacked suffixes can each be
            // removed.
            if (v.EndsWith(ext, StringComparison.OrdinalIgnoreCase) && v.Length > ext.Length + 1) {
                v = v.Substring(0, v.Length - ext.Length).Trim();
            }
        }

        // Length and path checks are applied after the suffix is stripped. A drive-style or
        // URL-looking value is discarded as a file reference rather than a name.
        if (v.Length < 2 || v.Length > 72) return "";
        if (v.Contains(":\\") || v.Contains(":/") || v.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return "";

        int alnum = 0;
        bool hasLetter = false;
        for (int i = 0; i < v.Length; i++) {
            char ch = v[i];
            // Any control character rejects the whole value. The value also needs at least two
            // letters or digits, including at least one letter.
            if (ch < 32 || ch == 127) return "";
            if (char.IsLetter(ch)) hasLetter = true;
            if (char.IsLetterOrDigit(ch)) alnum++;
        }
        if (alnum < 2 || !hasLetter) return "";

        // Drops a leading 'z' before an uppercase letter, at most twice: "zzLead" becomes "Lead".
        // A following 'z' plus lowercase, as in "zap", is kept.
        if (v.Length > 2 && v[0] == 'z' && char.IsUpper(v[1])) v = v.Substring(1).Trim();
        if (v.Length > 2 && v[0] == 'z' && char.IsUpper(v[1])) v = v.Substring(1).Trim();

        string lowered = v.ToLowerInvariant();
        // Generic placeholder names and numbered slots such as "program 12", "preset #3" or "bank
        // 2" count as no name.
        if (lowered == "untitled" || lowered == "no program" || lowered == "none" ||
            lowered == "empty" || lowered == "factory" || lowered == "program" ||
            lowered == "program 0" || lowered == "program 1" || lowered == "preset" ||
            lowered == "preset 0" || lowered == "preset 1" || lowered == "patch" ||
            lowered == "root" || lowered == "user" || lowered == "bank" ||
            lowered == "null" || lowered == "<empty>" || 
            Regex.IsMatch(lowered, @"^(program\s*change|program|prog|preset|patch|bank)\s*#?\d+$")) {
            return "";
        }

        // A name equal to the plugin's own name, ignoring case and outer spaces, is rejected.
        if (!string.IsNullOrEmpty(pluginName) && lowered == pluginName.Trim().ToLowerInvariant()) return "";
        return v;
    }

    /// <summary>
    /// Tries the sources in a fixed order and returns the first candidate that survives
    /// CleanAndValidate. A candidate that fails validation does not stop the search; the next
    /// pattern is tried.
    /// </summary>
    private static string ExtractFromTextPayload(string text, string pluginName) {
        if (string.IsNullOrEmpty(text)) return "";

        var hash = Regex.Match(text, @"#pgm=([^\r\n\x00]{2,80})");
        if (hash.Success) {
            string val = CleanAndValidate(hash.Groups[1].Value, pluginName);
            if (!string.IsNullOrEmpty(val)) return val;
        }

        // The sixth number after the header is read as a character count. For
        // "serialization::archive 17 0 0 0 0 8 Warm Pad", count 8 takes "Warm Pad" directly after
        // the space.
        var serial = Regex.Match(text, @"serialization::archive\s+\d+\s+\d+\s+\d+\s+\d+\s+\d+\s+(\d{1,3})\s+");
        if (serial.Success) {
            int idx = serial.Index + serial.Length;
            int len;
            // The count must be 1 to 120 and fit inside the text. Otherwise this source is
            // skipped.
            if (int.TryParse(serial.Groups[1].Value, out len) && len > 0 && len <= 120 && idx + len <= text.Length) {
                string val = CleanAndValidate(text.Substring(idx, len), pluginName);
                if (!string.IsNullOrEmpty(val)) return val;
            }
        }

        var boost = Regex.Match(text, @"OriginalPresetName\s+(\d{1,3})\s+");
        if (boost.Success) {
            int idx = boost.Index + boost.Length;
            int len;
            if (int.TryParse(boost.Groups[1].Value, out len) && len > 0 && len <= 120 && idx + len <= text.Length) {
                string val = CleanAndValidate(text.Substring(idx, len), pluginName);
                if (!string.IsNullOrEmpty(val)) return val;
            }
        }

        // The first preset pattern only allows a short brace-free gap before "name". The second
        // allows nested content up to 16384 characters. Both are non-greedy, so the nearest
        // following "name" is taken.
        string[] jsonPatterns = {
            "\"preset\"\\s*:\\s*\\{[^{}]{0,256}?\"name\"\\s*:\\s*\"([^\"\\\\\\r\\n]{2,80})\"",
            "\"preset\"\\s*:\\s*\\{[\\s\\S]{0,16384}?\"name\"\\s*:\\s*\"([^\"\\\\\\r\\n]{2,80})\"",
            "\"presetName\"\\s*:\\s*\"([^\"\\\\\\r\\n]{2,80})\"",
            "\"preset_name\"\\s*:\\s*\"([^\"\\\\\\r\\n]{2,80})\"",
            "\"currentPreset\"\\s*:\\s*\"([^\"\\\\\\r\\n]{2,80})\"",
            "\"patchName\"\\s*:\\s*\"([^\"\\\\\\r\\n]{2,80})\""
        };
        foreach (var pattern in jsonPatterns) {
            var m = Regex.Match(text, pattern, RegexOptions.IgnoreCase);
            if (m.Success) {
                string val = CleanAndValidate(m.Groups[1].Value, pluginName);
                if (!string.IsNullOrEmpty(val)) return val;
            }
        }

        string[] xmlPatterns = {
            @"<A[A-Z0-9]{1,6}_STATE[^>]*\bName\s*=\s*""([^""]{2,80})""",
            @"<ENTRYDESCR[^>]*\bname\s*=\s*""([^""]{2,80})""",
            @"\bPRESET_NAME\s*=\s*""([^""]{2,80})""",
            @"\bPresetName\s*=\s*""([^""]{2,80})""",
            @"\bpresetName\s*=\s*""([^""]{2,80})""",
            @"<PresetName>([^<]{2,80})</PresetName>",
            @"<PatchName>([^<]{2,80})</PatchName>",
            @"<Patch[^>]*\bname\s*=\s*""([^""]{2,80})"""
        };
        foreach (var pattern in xmlPatterns) {
            // All JSON and XML patterns ignore case, so the three PresetName spellings overlap.
            // The earliest pattern in the list wins.
            var m = Regex.Match(text, pattern, RegexOptions.IgnoreCase);
            if (m.Success) {
                string val = CleanAndValidate(m.Groups[1].Value, pluginName);
                if (!string.IsNullOrEmpty(val)) return val;
            }
        }

        var kontakt = Regex.Match(text, @"soundlib\s+""[^""]+""\s+""([^""]{2,80})""");
        if (kontakt.Success) {
            string val = CleanAndValidate(kontakt.Groups[1].Value, pluginName);
            if (!string.IsNullOrEmpty(val)) return val;
        }

        var arturia = Regex.Match(text, @"eman[\x00-\x1F]{0,8}([\x20-\x7E]{2,64}?)[\x00-\x1F]{0,8}arap");
        if (arturia.Success) {
            string val = CleanAndValidate(arturia.Groups[1].Value, pluginName);
            if (!string.IsNullOrEmpty(val)) return val;
        }

        return "";
    }

    /// <summary>
    /// Runs three stages: an embedded ZIP, a whole-buffer base64 plus deflate payload, and finally
    /// the raw bytes read as text. The first stage that produces a name ends the search.
    /// </summary>
    private static string ExtractFromBinaryStream(byte[] data, string pluginName) {
        if (data == null || data.Length == 0) return "";

        // Searches only the first 64 KiB for the ZIP local-file header signature.
        for (int i = 0; i <= data.Length - 4 && i < 65536; i++) {
            if (data[i] == 0x50 && data[i + 1] == 0x4B && data[i + 2] == 0x03 && data[i + 3] == 0x04) {
                try {
                    using (var ms = new MemoryStream(data, i, data.Length - i, false))
                    using (var archive = new ZipArchive(ms, ZipArchiveMode.Read, false)) {
                        foreach (var entry in archive.Entries) {
                            string n = entry.FullName.ToLowerInvariant();
                            // Only entries ending in .json, .xml or .txt, or named exactly
                            // "state", are read, and only when smaller than 4 MiB. Their text is
                            // searched in archive order.
                            if (n.EndsWith(".json") || n.EndsWith(".xml") || n.EndsWith(".txt") || n == "state") {
                                if (entry.Length > 0 && entry.Length < 4 * 1024 * 1024) {
                                    using (var es = entry.Open()) {
                                        using (var sr = new StreamReader(es, Encoding.UTF8, true)) {
                                            string entryText = sr.ReadToEnd();
                                            string val = ExtractFromTextPayload(entryText, pluginName);
                                            if (!string.IsNullOrEmpty(val)) return val;
                                        }
                                    }
                                }
                            }
                        }
                    }
                } catch {}
                // Only the first signature found is tried, whether the archive opened or threw.
                break;
            }
        }

        if (data.Length >= 16 && data.Length <= 512 * 1024) {
            try {
                string base64 = Encoding.ASCII.GetString(data).Trim();
                // Used only when the entire 16 byte to 512 KiB buffer is standard base64 of a
                // length divisible by 4. The decoded bytes are inflated as raw deflate; any
                // decoding or inflating error skips this stage.
                if (base64.Length >= 16 && base64.Length % 4 == 0 && Regex.IsMatch(base64, @"^[A-Za-z0-9+/=]+$")) {
                    byte[] decompressed = Convert.FromBase64String(base64);
                    using (var comp = new MemoryStream(decompressed))
                    using (var def = new DeflateStream(comp, CompressionMode.Decompress))
                    using (var sr = new StreamReader(def, Encoding.UTF8, true)) {
                        string dataText = sr.ReadToEnd();
                        string val = ExtractFromTextPayload(dataText, pluginName);
                        if (!string.IsNullOrEmpty(val)) return val;

                        // Inside the inflated text, a looser name/preset/patch/title JSON key is
                        // the last resort.
                        var m = Regex.Match(dataText, "\"(?:name|preset|patch|title)\"\\s*:\\s*\"([^\"\\\n]{2,80})\"", RegexOptions.IgnoreCase);
                        if (m.Success) {
                            string val2 = CleanAndValidate(m.Groups[1].Value, pluginName);
                            if (!string.IsNullOrEmpty(val2)) return val2;
                        }
                    }
                }
            } catch {}
        }

        int limit = Math.Min(data.Length, 4 * 1024 * 1024);
        // The fallback decodes at most the first 4 MiB, so larger buffers are only partly scanned.
        string text = Encoding.GetEncoding(28591).GetString(data, 0, limit);
        string val3 = ExtractFromTextPayload(text, pluginName);
        if (!string.IsNullOrEmpty(val3)) return val3;

        return "";
    }

    /// <summary>
    /// Returns "" for a missing, empty or over-48 MiB file, and also on any exception; those
    /// results are not cached.
    /// </summary>
    public static string ExtractFromLiveStateFile(string stateFilePath, string pluginName) {
        try {
            if (string.IsNullOrEmpty(stateFilePath) || !File.Exists(stateFilePath)) return "";
            var fi = new FileInfo(stateFilePath);
            if (fi.Length == 0 || fi.Length > 48 * 1024 * 1024) return ""; 

            // A change in size, last-write time or plugin name makes the fingerprint differ, which
            // forces a fresh parse.
            string cacheKey = fi.Length + "|" + fi.LastWriteTimeUtc.Ticks + "|" + (pluginName ?? "");
            
            lock (CacheLock) {
                string ckey;
                // The lock is held only for the lookup and the store. Concurrent calls on the same
                // stale file can both parse it, and the last store wins.
                if (StateCacheKey.TryGetValue(stateFilePath, out ckey) && ckey == cacheKey) {
                    string cval;
                    if (StateCacheVal.TryGetValue(stateFilePath, out cval)) return cval;
                }
            }

            byte[] stateBuf = File.ReadAllBytes(stateFilePath);
            // UTF-8 text is used only to find the tags. The untouched bytes are kept for the
            // whole-file fallback.
            string fullStateText = Encoding.UTF8.GetString(stateBuf);
            string bundleVal = "";

            string[] tags = { "IEditController", "IComponent" };
            foreach (string tag in tags) {
                string tStart = "<" + tag + ">";
                string tEnd = "</" + tag + ">";
                int sIdx = fullStateText.IndexOf(tStart, StringComparison.Ordinal);
                if (sIdx >= 0) {
                    int eIdx = fullStateText.IndexOf(tEnd, sIdx + tStart.Length, StringComparison.Ordinal);
                    // The closing tag is searched only after the opening tag, and an empty body is
                    // skipped. The IEditController tag is tried before IComponent.
                    if (eIdx > sIdx + tStart.Length) {
                        string inner = fullStateText.Substring(sIdx + tStart.Length, eIdx - (sIdx + tStart.Length));
                        byte[] decodedBlob = DecodeJuceBase64(inner);
                        if (decodedBlob != null && decodedBlob.Length > 0) {
                            string res = ExtractFromBinaryStream(decodedBlob, pluginName);
                            if (!string.IsNullOrEmpty(res)) {
                                bundleVal = res;
                                break;
                            }
                        }
                    }
                }
            }

            // The whole file is scanned only when neither tag produced a name.
            if (string.IsNullOrEmpty(bundleVal)) {
                bundleVal = ExtractFromBinaryStream(stateBuf, pluginName);
            }

            lock (CacheLock) {
                StateCacheKey[stateFilePath] = cacheKey;
                // An empty result is cached too, so a file with no name is not parsed again until
                // its fingerprint changes.
                StateCacheVal[stateFilePath] = bundleVal ?? "";
            }
            return bundleVal ?? "";
        } catch { return ""; }
    }
}
}
