using System;
using System.Collections.Generic;

namespace Assets.Project.Core.Scripts.Content
{
    /// <summary>
    /// Registro generico de definicoes de conteudo (itens, inimigos, rituais...).
    /// Base para a API de mods: core e mods registram definicoes por id; quem
    /// registra por ultimo segundo <see cref="ContentRegistry{T}.Register"/>
    /// sobrescreve a anterior (override), mantendo o historico no <see cref="Entry"/>.
    /// </summary>
    public sealed class ContentRegistry<T> where T : class
    {
        /// <summary>
        /// Keys are always normalised ids, so plain ordinal comparison is enough. "Sword" and
        /// "core:sword" reach the same entry.
        /// </summary>
        private readonly Dictionary<string, Entry> _entries =
            new Dictionary<string, Entry>(StringComparer.Ordinal);

        public string Kind { get; }

        public ContentRegistry(string kind) { Kind = kind; }

        public int Count => _entries.Count;
        public IEnumerable<string> Ids => _entries.Keys;

        public IEnumerable<T> Values
        {
            // Lazy enumeration. Adding a new id while enumerating makes the dictionary throw.
            get { foreach (var e in _entries.Values) yield return e.Value; }
        }

        public IEnumerable<Entry> Entries => _entries.Values;

        /// <summary>Registra (ou sobrescreve) uma definicao. Retorna a entrada.</summary>
        public Entry Register(string id, T value, string sourceMod)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            // Throws FormatException on an invalid id, whereas the lookups below just return
            // false.
            string normalized = ContentId.Normalize(id);
            if (_entries.TryGetValue(normalized, out var entry))
            {
                // The same Entry object is reused, so holders of it see the new Value. Every
                // previous source is appended, including null or repeated ones.
                entry.OverriddenMods.Add(entry.SourceMod);
            }
            else
            {
                entry = new Entry { Id = normalized };
                _entries[normalized] = entry;
            }
            entry.Value = value;
            entry.SourceMod = sourceMod;
            return entry;
        }

        /// <summary>Registra apenas se o id ainda nao existir.</summary>
        public bool TryAdd(string id, T value, string sourceMod)
        {
            // An invalid id makes Contains false, and Register then throws FormatException.
            if (Contains(id)) return false;
            Register(id, value, sourceMod);
            return true;
        }

        public bool Remove(string id)
        {
            // An invalid id returns false instead of throwing.
            if (!ContentId.TryNormalize(id, out string normalized, out _)) return false;
            return _entries.Remove(normalized);
        }

        public void Clear() => _entries.Clear();

        public bool Contains(string id) => TryGetEntry(id, out _);

        public T Get(string id) => TryGet(id, out var value) ? value : null;

        public bool TryGet(string id, out T value)
        {
            if (TryGetEntry(id, out var entry)) { value = entry.Value; return true; }
            value = null;
            return false;
        }

        public bool TryGetEntry(string id, out Entry entry)
        {
            entry = null;
            return ContentId.TryNormalize(id, out string normalized, out _)
                   && _entries.TryGetValue(normalized, out entry);
        }

        public sealed class Entry
        {
            public string Id { get; internal set; }
            public T Value { get; internal set; }
            public string SourceMod { get; internal set; }
            /// <summary>Mods anteriores que tambem registraram este id (overrides).</summary>
            public List<string> OverriddenMods { get; } = new List<string>();
        }
    }
}
