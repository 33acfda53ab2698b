// Stand-in for the race add-on's chat entries and chat log (the race add-on the plug-in builds on): the
// race room's chat lines as the race server relays them, plus local system lines, in arrival order.
using System;
using System.Collections.Generic;

namespace RankedPeak.Live
{
    public enum ChatEntryKind
    {
        /// <summary>A line a player typed (or a plug-in sent) in the race room.</summary>
        Chat,
        /// <summary>A notice from the race server or from this client.</summary>
        System,
    }

    public class ChatEntry
    {
        public string Body = "";
        /// <summary>True when this client sent the line.</summary>
        public bool Mine;
        public string SteamId = "";
        public string Name = "";
        public ChatEntryKind Kind = ChatEntryKind.Chat;
        /// <summary>Server sequence number (0 for local system lines).</summary>
        public long Seq;
    }

    public static class ChatLog
    {
        public const int MaxLines = 200;

        private static readonly List<ChatEntry> _lines = new List<ChatEntry>();

        public static IReadOnlyList<ChatEntry> Lines => _lines;

        public static event Action Changed;

        /// <summary>Shows a system line on this client only.</summary>
        public static void AddSystem(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            Add(new ChatEntry { Body = text, Kind = ChatEntryKind.System, Mine = true });
        }

        internal static void Add(ChatEntry entry)
        {
            if (entry == null) return;
            _lines.Add(entry);
            if (_lines.Count > MaxLines) _lines.RemoveRange(0, _lines.Count - MaxLines);
            RaiseChanged();
        }

        public static void Clear()
        {
            if (_lines.Count == 0) return;
            _lines.Clear();
            RaiseChanged();
        }

        private static void RaiseChanged()
        {
            try { Changed?.Invoke(); }
            catch (Exception e) { RankedPeakPlugin.Log?.LogError("chat listener failed: " + e); }
        }
    }
}
