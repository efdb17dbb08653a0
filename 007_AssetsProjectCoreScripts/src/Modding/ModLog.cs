/*
 * Keeps an in-memory mod log. Each call to Info, Warning or Error builds a ModLogEntry and passes
 * it to Add, which stores it, updates the error and warning counters, optionally mirrors it to the
 * Unity console with a "[Mods]" prefix, and finally raises Added. Clear empties the list and
 * resets both counters.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Assets.Project.Core.Scripts.Modding
{
    /// <summary>Uma linha do log de mod: <c>modId/arquivo: mensagem</c>.</summary>
    public readonly struct ModLogEntry
    {
        public readonly ModLogLevel Level;
        public readonly string ModId;
        public readonly string File;
        public readonly string Message;

        public ModLogEntry(ModLogLevel level, string modId, string file, string message)
        {
            Level = level;
            ModId = modId;
            File = file;
            Message = message;
        }

        public override string ToString()
        {
            // If File is empty, the location is just ModId. For example, ("core", "", "missing
            // id") prints "core: missing id", and if both ModId and File are empty, only the
            // message is returned.
            var where = string.IsNullOrEmpty(File) ? ModId : $"{ModId}/{File}";
            return string.IsNullOrEmpty(where) ? Message : $"{where}: {Message}";
        }
    }

    /// <summary>
    /// Log dos mods: erro de mod é problema da mod, não do jogo. As entradas ficam guardadas
    /// em memória e, se pedido, são espelhadas no console do Unity.
    /// </summary>
    public sealed class ModLog
    {
        readonly bool _mirrorToConsole;
        readonly List<ModLogEntry> _entries = new List<ModLogEntry>();

        public ModLog(bool mirrorToConsole = true)
        {
            _mirrorToConsole = mirrorToConsole;
        }

        public IReadOnlyList<ModLogEntry> Entries => _entries;
        /// <summary>
        /// Only Error and Warning entries are counted; Info entries are stored but change neither
        /// counter.
        /// </summary>
        public int ErrorCount { get; private set; }
        public int WarningCount { get; private set; }

        public event Action<ModLogEntry> Added;

        public void Info(string modId, string file, string message) => Add(new ModLogEntry(ModLogLevel.Info, modId, file, message));
        public void Warning(string modId, string file, string message) => Add(new ModLogEntry(ModLogLevel.Warning, modId, file, message));
        public void Error(string modId, string file, string message) => Add(new ModLogEntry(ModLogLevel.Error, modId, file, message));

        public void Clear()
        {
            _entries.Clear();
            // The counters are reset together with the list so they keep matching what Entries
            // holds.
            ErrorCount = 0;
            WarningCount = 0;
        }

        void Add(ModLogEntry entry)
        {
            _entries.Add(entry);

            if (entry.Level == ModLogLevel.Error) ErrorCount++;
            else if (entry.Level == ModLogLevel.Warning) WarningCount++;

            if (_mirrorToConsole)
            {
                switch (entry.Level)
                {
                    case ModLogLevel.Error: Debug.LogError($"[Mods] {entry}"); break;
                    case ModLogLevel.Warning: Debug.LogWarning($"[Mods] {entry}"); break;
                    default: Debug.Log($"[Mods] {entry}"); break;
                }
            }

            // This runs last, so a handler that reads Entries, ErrorCount or WarningCount already
            // sees the new entry.
            Added?.Invoke(entry);
        }
    }
}
