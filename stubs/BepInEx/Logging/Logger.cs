// Stand-in for BepInEx.Logging.Logger (BepInEx 5): creates and lists the log sources.
using System.Collections.Generic;

namespace BepInEx.Logging
{
    public static class Logger
    {
        /// <summary>Log sources created through CreateLogSource and not yet disposed.</summary>
        public static ICollection<ManualLogSource> Sources { get; } = new SynchronizedSourceList();

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            Sources.Add(source);
            return source;
        }

        // Sources may be created and disposed from any thread.
        private sealed class SynchronizedSourceList : ICollection<ManualLogSource>
        {
            private readonly List<ManualLogSource> _items = new List<ManualLogSource>();
            public int Count { get { lock (_items) return _items.Count; } }
            public bool IsReadOnly => false;
            public void Add(ManualLogSource item) { lock (_items) _items.Add(item); }
            public void Clear() { lock (_items) _items.Clear(); }
            public bool Contains(ManualLogSource item) { lock (_items) return _items.Contains(item); }
            public void CopyTo(ManualLogSource[] array, int index) { lock (_items) _items.CopyTo(array, index); }
            public bool Remove(ManualLogSource item) { lock (_items) return _items.Remove(item); }
            public IEnumerator<ManualLogSource> GetEnumerator() { lock (_items) return new List<ManualLogSource>(_items).GetEnumerator(); }
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>The loader's own log source ("BepInEx"), used by the stand-in's loader and config code.</summary>
    internal static class LoaderLog
    {
        internal static readonly ManualLogSource Source = Logger.CreateLogSource("BepInEx");
    }
}
