/*
 * Holds the project's enemy definitions and the generic enemy prefab as one asset, loaded on
 * demand from Resources through Instance. Get normalizes an id and answers from a dictionary built
 * lazily from the list. Register, Validate, OnEnable and OnValidate all drop that dictionary, so
 * the next Get rebuilds it from the current list. Validate is the only member that edits the list
 * beyond adding: it strips null entries.
 */
using System.Collections.Generic;
using Assets.Project.Core.Scripts.Content;
using UnityEngine;

namespace Assets.Project.Enemies.Scripts.Data
{
    [CreateAssetMenu(fileName = "EnemyDatabase", menuName = "Bread And Blades/Enemy Database")]
    public class EnemyDatabase : ScriptableObject
    {
        public const string ResourcesPath = "Enemies/EnemyDatabase";
        public const string AssetPath = "Assets/Project/Resources/Enemies/EnemyDatabase.asset";
        public const string GenericPrefabPath = "Assets/Project/Enemies/Prefabs/Enemy_Generic.prefab";

        private static EnemyDatabase _instance;

        [Tooltip("Todas as definições de inimigo do jogo. A ordem não importa; a busca é pelo campo 'id'.")]
        [SerializeField] private List<EnemyDefinition> definitions = new List<EnemyDefinition>();

        [Tooltip("Prefab genérico que os spawners usam quando não têm um próprio.")]
        [SerializeField] private GameObject genericEnemyPrefab;

        private Dictionary<string, EnemyDefinition> _lookup;

        public IReadOnlyList<EnemyDefinition> Definitions => definitions;
        public GameObject GenericEnemyPrefab => genericEnemyPrefab;

        public void SetGenericEnemyPrefab(GameObject prefab) => genericEnemyPrefab = prefab;

        public static EnemyDatabase Instance
        {
            get
            {
                // A failed load leaves _instance null, so every later access tries Resources again
                // and logs the warning again.
                if (_instance == null)
                {
                    _instance = Resources.Load<EnemyDatabase>(ResourcesPath);
                    if (_instance == null)
                        Debug.LogWarning($"[EnemyDatabase] Asset não encontrado em Resources/{ResourcesPath}. Crie-o pelo menu Bread And Blades > Inimigos > Criar/Reparar Database.");
                }
                return _instance;
            }
        }

        /// <summary>
        /// Forces the next Instance access to reload the asset from Resources.
        /// </summary>
        public static void ClearCache() => _instance = null;

        public EnemyDefinition Get(string id)
        {
            // Ids that fail normalization (passing "core") return null without building the
            // dictionary.
            if (!ContentId.TryNormalize(id, out var normalized, out _, "core"))
                return null;
            EnsureLookup();
            return _lookup.TryGetValue(normalized, out var found) ? found : null;
        }

        public void Register(EnemyDefinition definition)
        {
            if (definition == null) return;
            // An entry already in the list is not added twice, but the dictionary is still
            // dropped.
            if (!definitions.Contains(definition)) definitions.Add(definition);
            _lookup = null;
        }

        public List<string> Validate()
        {
            var problems = new List<string>();
            var seen = new Dictionary<string, EnemyDefinition>();
            // Walks backwards so RemoveAt does not shift entries that have not been checked yet.
            for (int i = definitions.Count - 1; i >= 0; i--)
            {
                if (definitions[i] == null) definitions.RemoveAt(i);
            }
            foreach (var definition in definitions)
            {
                if (!ContentId.TryNormalize(definition.id, out var id, out var error, "core"))
                {
                    problems.Add($"'{definition.name}' está com id inválido ({error}).");
                    continue;
                }
                if (ContentId.NamespaceOf(id) != "core")
                {
                    problems.Add($"'{definition.name}' usa o namespace de mod '{ContentId.NamespaceOf(id)}'. Assets do projeto são conteúdo core; mods ficam em JSON.");
                    continue;
                }
                // The first definition to claim an id stays in seen, so each later duplicate is
                // reported against that first one.
                if (seen.TryGetValue(id, out var first))
                    problems.Add($"'{definition.name}' e '{first.name}' declaram o mesmo id ({id}).");
                else
                    seen[id] = definition;
            }
            // Returns every message found; an empty list means each remaining definition has a
            // valid, unique core id.
            _lookup = null;
            return problems;
        }

        private void EnsureLookup()
        {
            if (_lookup != null) return;
            _lookup = new Dictionary<string, EnemyDefinition>();
            foreach (var definition in definitions)
            {
                if (definition == null) continue;
                string id = definition.Id;
                if (string.IsNullOrEmpty(id)) continue;
                // On duplicates the earliest definition in list order wins, matching the entry
                // Validate reports as the first holder.
                if (_lookup.ContainsKey(id))
                    Debug.LogWarning($"[EnemyDatabase] Definição duplicada para {id}. Usando '{_lookup[id].name}'.");
                else
                    _lookup[id] = definition;
            }
        }

        private void OnEnable() => _lookup = null;
        private void OnValidate() => _lookup = null;
    }
}
