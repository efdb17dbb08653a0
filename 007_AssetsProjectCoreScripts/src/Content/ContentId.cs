using System;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Assets.Project.Core.Scripts.Content
{
    /// <summary>
    /// Identificador de conteudo no formato "namespace:nome".
    /// O namespace identifica quem definiu o conteudo (ex: "thera", "harbor_lights"),
    /// o nome identifica o recurso (ex: "ancient_bow"). Ids sem namespace explicito
    /// caem no namespace "core", que e o conteudo feito a mao pelo jogo.
    /// </summary>
    public static class ContentId
    {
        public const string CoreNamespace = "core";
        public const char Separator = ':';

        /// <summary>
        /// A namespace has 1 to 64 characters: lowercase letters, digits and underscore.
        /// </summary>
        static readonly Regex NamespacePattern = new Regex("^[a-z0-9_]{1,64}$", RegexOptions.Compiled);
        /// <summary>
        /// A name has 1 to 128 characters. '.', '/' and '-' are allowed, but not as the first
        /// character.
        /// </summary>
        static readonly Regex NamePattern = new Regex("^[a-z0-9_][a-z0-9_./-]{0,127}$", RegexOptions.Compiled);

        /// <summary>Normaliza um id (aplica namespace padrao, minusculas, trim).
        /// Lanca FormatException se o id for invalido.</summary>
        public static string Normalize(string raw, string defaultNamespace = CoreNamespace)
        {
            if (TryNormalize(raw, out string id, out string error, defaultNamespace)) return id;
            throw new FormatException(error);
        }

        public static bool TryNormalize(string raw, out string id, out string error,
            string defaultNamespace = CoreNamespace)
        {
            id = null;
            error = null;
            if (string.IsNullOrWhiteSpace(raw)) { error = "id vazio"; return false; }

            // Case is folded before validation, so "Core:Sword" becomes "core:sword". Only outer
            // whitespace is trimmed.
            string trimmed = raw.Trim().ToLowerInvariant();
            // Splits at the first colon. Any later colon stays in the name and fails the pattern,
            // so "a:b:c" is rejected.
            int sep = trimmed.IndexOf(Separator);
            // The default namespace is validated too. ":sword" yields an empty namespace and is
            // rejected.
            string ns = sep >= 0 ? trimmed.Substring(0, sep) : defaultNamespace;
            string nm = sep >= 0 ? trimmed.Substring(sep + 1) : trimmed;

            if (!IsValidNamespace(ns)) { error = $"invalid namespace in '{raw}' (use lowercase letters, numbers and _)"; return false; }
            // ".." is refused even though the pattern allows dots, so "core:a/../b" fails.
            if (!NamePattern.IsMatch(nm) || nm.Contains("..")) { error = $"invalid name in '{raw}' (use lowercase letters, numbers, _ . - /)"; return false; }

            id = ns + Separator + nm;
            return true;
        }

        public static bool IsValidNamespace(string ns)
            => !string.IsNullOrEmpty(ns) && NamespacePattern.IsMatch(ns);

        /// <summary>
        /// No validation or null check here. A string without a colon counts as core.
        /// </summary>
        public static string NamespaceOf(string id)
        {
            int sep = id.IndexOf(Separator);
            return sep < 0 ? CoreNamespace : id.Substring(0, sep);
        }

        public static string NameOf(string id)
        {
            int sep = id.IndexOf(Separator);
            return sep < 0 ? id : id.Substring(sep + 1);
        }

        /// <summary>Id sem o namespace "core:" (forma humana nas UIs e saves antigos).</summary>
        public static string ToShortString(string id)
        {
            if (string.IsNullOrEmpty(id)) return id;
            // "core:sword" becomes "sword", while "thera:sword" is returned unchanged.
            return NamespaceOf(id) == CoreNamespace ? NameOf(id) : id;
        }
    }

    /// <summary>
    /// Atributo para campos de inspector que guardam ids de conteudo:
    /// [ContentId(nameof(DefaultCatalogs.Items))] string itemId;
    /// </summary>
    public class ContentIdAttribute : PropertyAttribute
    {
        public string Kind { get; }
        public ContentIdAttribute(string kind) { Kind = kind; }
    }
}
