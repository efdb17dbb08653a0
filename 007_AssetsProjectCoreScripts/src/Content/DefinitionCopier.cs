using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Assets.Project.Core.Scripts.Content
{
    /// <summary>
    /// Deep-copies the serialized fields of one ScriptableObject onto another. Nested lists, arrays
    /// and [Serializable] objects get fresh instances, so editing the copy never touches the
    /// source.
    /// </summary>
    public static class DefinitionCopier
    {
        const BindingFlags InstanceFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Each type's field list is built once and reused. Nothing in this class ever clears it.
        /// </summary>
        static readonly Dictionary<Type, FieldInfo[]> FieldCache = new Dictionary<Type, FieldInfo[]>();

        public static void CopyInto<T>(T source, T target) where T : ScriptableObject
        {
            if (source == null) throw new ArgumentNullException("source");
            if (target == null) throw new ArgumentNullException("target");
            // Copying an object onto itself is a no-op.
            if (source == (object)target) return;
            // Fields come from the source's runtime type. The target must be that type or derive
            // from it, or SetValue throws on a field it lacks.
            CopyFields(source, target, source.GetType());
        }

        /// <summary>
        /// Copia os campos serializáveis de um objeto para outro do mesmo tipo, em profundidade:
        /// arrays e listas ganham cópias novas, sub-objetos [Serializable] também, e referências a
        /// assets são referências só (nada de clonar um Sprite).
        /// </summary>
        static void CopyFields(object source, object target, Type type)
        {
            FieldInfo[] fields = GetSerializedFields(type);
            for (int i = 0; i < fields.Length; i++)
            {
                FieldInfo field = fields[i];
                field.SetValue(target, CloneValue(field.GetValue(source), field.FieldType));
            }
        }

        /// <summary>
        /// Nó do clone: devolve uma cópia nova para arrays, listas e [Serializable]; o resto
        /// (tipos do Unity, escalares, enums, structs e demais objetos) volta como está.
        /// </summary>
        static object CloneValue(object value, Type declaredType)
        {
            if (value == null) return null;
            Type actual = value.GetType();
            // Strings are immutable, so sharing them is the same as copying.
            if (actual.IsPrimitive || actual.IsEnum || actual == typeof(string) || actual == typeof(decimal)) return value;
            // Unity asset and object references stay shared and are never cloned.
            if (typeof(UnityEngine.Object).IsAssignableFrom(actual)) return value;
            // GetValue already hands back a boxed copy of a struct, so structs are not walked.
            if (actual.IsValueType) return value;

            if (actual.IsArray)
            {
                Array source = (Array)value;
                // The element type comes from the runtime array, so an array of a derived element
                // type keeps that type.
                Array copy = Array.CreateInstance(actual.GetElementType(), source.Length);
                for (int i = 0; i < source.Length; i++) copy.SetValue(CloneValue(source.GetValue(i), actual.GetElementType()), i);
                return copy;
            }
            if (actual.IsGenericType && actual.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList source = (IList)value;
                IList copy = (IList)Activator.CreateInstance(actual);
                Type elementType = actual.GetGenericArguments()[0];
                foreach (object element in source) copy.Add(CloneValue(element, elementType));
                return copy;
            }
            // Only classes marked [Serializable] themselves are cloned, because inherit is false.
            // Any other class instance stays shared.
            if (actual.IsDefined(typeof(SerializableAttribute), false))
            {
                // Passing true allows a non-public parameterless constructor. A class without one
                // makes CreateInstance throw.
                object copy = Activator.CreateInstance(actual, true);
                CopyFields(value, copy, actual);
                return copy;
            }
            return value;
        }

        /// <summary>Campos que o Unity serializa: públicos ou [SerializeField], subindo a hierarquia até o ScriptableObject (exclusive).</summary>
        static FieldInfo[] GetSerializedFields(Type type)
        {
            FieldInfo[] cached;
            if (FieldCache.TryGetValue(type, out cached)) return cached;
            List<FieldInfo> list = new List<FieldInfo>();
            // The walk stops at ScriptableObject so Unity's own fields are left alone. Nested
            // plain classes stop at object.
            for (Type cursor = type; cursor != null && cursor != typeof(ScriptableObject) && cursor != typeof(object); cursor = cursor.BaseType)
            {
                foreach (FieldInfo field in cursor.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // [NonSerialized] and readonly fields are skipped, the same as Unity skips
                    // them.
                    if (field.IsNotSerialized || field.IsInitOnly) continue;
                    // Private fields count only with [SerializeField].
                    if (field.IsPublic || field.IsDefined(typeof(SerializeField), true)) list.Add(field);
                }
            }
            cached = list.ToArray();
            FieldCache[type] = cached;
            return cached;
        }
    }
}
