using System;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using UnityEngine;

namespace Assets.Project.Core.Scripts.Modding
{
    /// <summary>
    /// Jeito único de o código da mod ler e escrever JSON.
    /// Toda a E/S de JSON de mod passa aqui (Newtonsoft.Json). Assim não acabam
    /// leitores com comportamento sutilmente diferente para o mesmo <c>.json</c>.
    /// </summary>
    public static class ModJson
    {
        /// <summary>Nenhum <c>.json</c> de mod passa desse tamanho — proteção contra arquivo gigante.</summary>
        public const long MaxFileBytes = 2L * 1024 * 1024;

        /// <summary>Profundidade máxima de aninhamento — proteção contra JSON bomba.</summary>
        public const int MaxDepth = 32;

        /// <summary>
        /// Parse is the only user of these load settings; the serializer settings below don't use
        /// them.
        /// </summary>
        static readonly JsonLoadSettings LoadSettings = new JsonLoadSettings
        {
            // Comentários ficam de fora: qualquer gerador/editor que salve o mod.json acaba
            // acrescentando um comentário, e isso nunca pode virar "JSON inválido".
            CommentHandling = CommentHandling.Ignore,

            // Precisa vir preenchido: é isso que deixa o Where dizer em que linha do
            // mod.json está o erro.
            LineInfoHandling = LineInfoHandling.Load,

            // Duas propriedades com o mesmo nome é arquivo corrompido, não um "último vence" silencioso.
            DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error,
        };

        /// <summary>
        /// As configurações do mod.json de um mod: sem nomes de tipo no JSON.
        /// </summary>
        public static readonly JsonSerializerSettings ManifestSettings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.None,
            MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            MaxDepth = MaxDepth,
        };

        /// <summary>
        /// A forma do conteúdo: os campos públicos, ver <see cref="DataOnlyContractResolver"/>.
        /// </summary>
        public static readonly JsonSerializerSettings DefinitionSettings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.None,
            MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Error,
            ObjectCreationHandling = ObjectCreationHandling.Auto,
            MaxDepth = MaxDepth,
            ContractResolver = new DataOnlyContractResolver(),
            Converters =
            {
                new StringEnumConverter { AllowIntegerValues = true },
                new Vector2Converter(),
                new Vector3Converter(),
                new ColorConverter(),
            },
        };

        /// <summary>
        /// Built once from DefinitionSettings and reused by Populate, so changes made to
        /// DefinitionSettings after this class initialises don't reach it.
        /// </summary>
        static readonly JsonSerializer DefinitionSerializer = JsonSerializer.Create(DefinitionSettings);

        /// <summary>Lê o texto de um <c>.json</c> de mod (já com o limite de tamanho).</summary>
        public static string ReadText(string path)
        {
            // FileInfo throws when the file is missing. The size is checked before any text is
            // read, so an oversized file is never loaded. A 3 MB file reports "3072 KB ... 2048
            // KB".
            var info = new FileInfo(path);
            if (info.Length > MaxFileBytes)
                throw new InvalidDataException(
                    $"arquivo com {info.Length / 1024} KB passa do limite de {MaxFileBytes / 1024} KB");
            return File.ReadAllText(path);
        }

        /// <summary>Faz o parse aplicando as <see cref="LoadSettings"/> (comentários, linhas, duplicatas).</summary>
        public static JToken Parse(string text)
        {
            // MaxDepth on this reader rejects nesting deeper than 32 while the text is parsed.
            using var reader = new JsonTextReader(new StringReader(text)) { MaxDepth = MaxDepth };
            var token = JToken.ReadFrom(reader, LoadSettings);

            // O Newtonsoft para no fim do primeiro valor, mas lixo depois disso é arquivo quebrado.
            if (reader.Read() && reader.TokenType != JsonToken.Comment)
                throw new JsonReaderException("conteúdo extra depois do fim do JSON");

            return token;
        }

        /// <summary>
        /// Preenche <paramref name="target"/> com o conteúdo de <paramref name="json"/> — o campo
        /// que não estiver no JSON fica com o valor que ele tinha. O
        /// <paramref name="target"/> ainda precisa já ser do tipo certo.
        /// </summary>
        public static void Populate(JObject json, object target)
        {
            // This walks the tree that is already parsed. DefinitionSettings has
            // MissingMemberHandling.Error, so any key without a matching field throws here, while
            // ManifestSettings ignores such keys.
            using var reader = json.CreateReader();
            DefinitionSerializer.Populate(reader, target);
        }

        /// <summary>"line 12" ou o caminho (<c>$.chave.chave</c>) do trecho, para o log de erro.</summary>
        public static string Where(JToken token)
        {
            // Tokens built by Parse carry line info. Others fall back to the JSON path, and a null
            // token yields null.
            var info = token as IJsonLineInfo;
            if (info != null && info.HasLineInfo()) return $"line {info.LineNumber}";
            return token?.Path;
        }

        // ----- conversores ------------------------------------------------------------------

        static float[] ReadFloats(JsonReader reader, int count, params float[] current)
        {
            // Load consumes the whole value and leaves the reader where the serializer expects it
            // after a converter runs.
            var token = JToken.Load(reader);
            // Components the JSON leaves out keep their current value. For a Vector3 at (1, 2, 3),
            // [5] gives (5, 2, 3) and {"z": 0} gives (1, 2, 0).
            var values = (float[])current.Clone();
            // Vectors index into x, y, z, and count trims that list, so a Vector2 rejects "z" at
            // the check below.
            string[] names = count == 4 ? new[] { "r", "g", "b", "a" } : new[] { "x", "y", "z" };

            if (token is JArray arr)
            {
                // An array may be shorter than count but not longer.
                if (arr.Count > count)
                    throw new JsonSerializationException($"esperava até {count} números, veio {arr.Count}");
                for (int i = 0; i < arr.Count; i++) values[i] = arr[i].Value<float>();
                return values;
            }

            if (token is JObject obj)
            {
                foreach (var prop in obj.Properties())
                {
                    int i = Array.IndexOf(names, prop.Name);
                    if (i < 0 || i >= count)
                        throw new JsonSerializationException($"componente desconhecido '{prop.Name}'");
                    values[i] = prop.Value.Value<float>();
                }
                return values;
            }

            throw new JsonSerializationException(
                $"esperava uma lista [{string.Join(", ", names, 0, count)}] ou um objeto");
        }

        /// <summary>
        /// Writing always produces the array form, which ReadFloats accepts back.
        /// </summary>
        static void WriteFloats(JsonWriter writer, params float[] values)
        {
            writer.WriteStartArray();                        // lista numérica compacta
            foreach (var v in values) writer.WriteValue(v);
            writer.WriteEndArray();
        }

        /// <summary>O conteúdo da mod é dado puro: só os campos públicos de instância.</summary>
        sealed class DataOnlyContractResolver : DefaultContractResolver
        {
            /// <summary>
            /// Only public instance fields ever become members; properties never reach the JSON.
            /// </summary>
            protected override System.Collections.Generic.List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                var members = new System.Collections.Generic.List<MemberInfo>();
                foreach (var field in objectType.GetFields(BindingFlags.Instance | BindingFlags.Public))
                {
                    // Readonly fields and [NonSerialized] fields are left out.
                    if (field.IsInitOnly || field.IsNotSerialized) continue;
                    // [HideInInspector] normalmente quer dizer "detalhe de implementação, não é
                    // para a mod ver" — mas, se o campo já é [Moddable],
                    // fica só invisível no inspector SEM sumir do JSON: assim o dono da mod não
                    // tem que escolher entre esconder do Unity e expor pra mod.
                    if (field.IsDefined(typeof(HideInInspector), true)
                        && !field.IsDefined(typeof(ModdableAttribute), true)) continue;

                    // Referência de objeto do Unity (GameObject/Component/ScriptableObject de
                    // assets) não atravessa o JSON.
                    if (ReferencesUnityObject(field.FieldType)) continue;

                    members.Add(field);
                }
                return members;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                // Dictionaries also pass the IEnumerable test below, so a dictionary in JSON
                // replaces the default one instead of being merged by key.
                var p = base.CreateProperty(member, memberSerialization);
                // Every member here is a public, writable field, so reading and writing are forced
                // on whatever the base resolver decided.
                p.Readable = true;
                p.Writable = true;

                // Lista/array: o que está no JSON SUBSTITUI o que vinha no padrão (é o que o dono
                // da mod quer quando escreve "walls": [...]), não acrescenta em cima.
                if (p.PropertyType != typeof(string) && typeof(System.Collections.IEnumerable).IsAssignableFrom(p.PropertyType))
                    p.ObjectCreationHandling = ObjectCreationHandling.Replace;

                return p;
            }

            /// <summary>
            /// Follows array element types and the generic arguments of collections, so
            /// GameObject[], List&lt;Sprite&gt; and Dictionary&lt;string, Transform&gt; are all
            /// excluded.
            /// </summary>
            static bool ReferencesUnityObject(Type type)
            {
                if (typeof(UnityEngine.Object).IsAssignableFrom(type)) return true;

                if (type.IsArray) return ReferencesUnityObject(type.GetElementType());

                if (type.IsGenericType && typeof(System.Collections.IEnumerable).IsAssignableFrom(type))
                    foreach (var arg in type.GetGenericArguments())
                        if (ReferencesUnityObject(arg)) return true;

                return false;
            }
        }

        sealed class Vector2Converter : JsonConverter<Vector2>
        {
            public override Vector2 ReadJson(JsonReader reader, Type objectType, Vector2 existing, bool hasExisting, JsonSerializer serializer)
            {
                var v = ReadFloats(reader, 2, existing.x, existing.y);
                return new Vector2(v[0], v[1]);
            }

            public override void WriteJson(JsonWriter writer, Vector2 value, JsonSerializer serializer)
                => WriteFloats(writer, value.x, value.y);
        }

        sealed class Vector3Converter : JsonConverter<Vector3>
        {
            public override Vector3 ReadJson(JsonReader reader, Type objectType, Vector3 existing, bool hasExisting, JsonSerializer serializer)
            {
                var v = ReadFloats(reader, 3, existing.x, existing.y, existing.z);
                return new Vector3(v[0], v[1], v[2]);
            }

            public override void WriteJson(JsonWriter writer, Vector3 value, JsonSerializer serializer)
                => WriteFloats(writer, value.x, value.y, value.z);
        }

        sealed class ColorConverter : JsonConverter<Color>
        {
            // Cor aceita "#RRGGBB[AA]" ou uma lista/objeto RGBA.
            public override Color ReadJson(JsonReader reader, Type objectType, Color existing, bool hasExisting, JsonSerializer serializer)
            {
                // The hex form replaces the whole colour and ignores existing. Without an alpha
                // pair, TryParseHtmlString gives alpha 1.
                if (reader.TokenType == JsonToken.String)
                {
                    if (ColorUtility.TryParseHtmlString((string)reader.Value, out var html))
                        return html;
                    throw new JsonSerializationException($"cor inválida '{reader.Value}' (use \"#RRGGBB\" ou [r, g, b, a])");
                }
                // Only non-string tokens get here. ReadFloats takes a list or an r/g/b/a object
                // and keeps existing for the missing components.
                var v = ReadFloats(reader, 4, existing.r, existing.g, existing.b, existing.a);
                return new Color(v[0], v[1], v[2], v[3]);
            }

            public override void WriteJson(JsonWriter writer, Color value, JsonSerializer serializer)
                => WriteFloats(writer, value.r, value.g, value.b, value.a);
        }
    }

    /// <summary>
    /// Marca um campo com [HideInInspector] como parte do conteúdo que a mod pode ler e mudar.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class ModdableAttribute : Attribute { }
}
