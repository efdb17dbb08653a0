// Stand-in for the Unity engine: UI Toolkit's queries (Q, Query, UQueryBuilder): depth-first over the element and
// everything under it, matching the type, the name and every class given.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public struct UQueryBuilder<T> where T : VisualElement
    {
        readonly VisualElement m_root; readonly string m_name; readonly string[] m_classes;
        internal UQueryBuilder(VisualElement root, string name, string[] classes) { m_root = root; m_name = name; m_classes = classes; }

        IEnumerable<T> Matches()
        {
            var result = new List<T>();
            if (m_root != null) Collect(m_root, result);
            return result;
        }

        void Collect(VisualElement e, List<T> into)
        {
            if (e is T t && (m_name == null || e.name == m_name) && (m_classes == null || m_classes.All(c => c == null || e.ClassListContains(c)))) into.Add(t);
            foreach (var c in e.m_children) Collect(c, into);
        }

        public List<T> ToList() => Matches().ToList();
        public void ToList(List<T> results) => results.AddRange(Matches());
        public void ForEach(Action<T> funcCall) { foreach (var e in Matches()) funcCall(e); }
        public List<TResult> ForEach<TResult>(Func<T, TResult> funcCall) => Matches().Select(funcCall).ToList();
        public T First() => Matches().FirstOrDefault();
        public T Last() => Matches().LastOrDefault();
        public T AtIndex(int index) => Matches().ElementAtOrDefault(index);
        public UQueryBuilder<T> Name(string name) => new UQueryBuilder<T>(m_root, name, m_classes);
        public UQueryBuilder<T> Class(string className) => new UQueryBuilder<T>(m_root, m_name, (m_classes ?? Array.Empty<string>()).Append(className).ToArray());
        /// <summary>
        /// Returns this builder itself, unlike Unity, whose Build gives a separate UQueryState that
        /// can be run again.
        /// </summary>
        public UQueryBuilder<T> Build() => this;
    }

    public static class UQueryExtensions
    {
        public static T Q<T>(this VisualElement e, string name = null, params string[] classes) where T : VisualElement => e.Query<T>(name, classes).First();
        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement => e.Query<T>(name, className).First();
        public static VisualElement Q(this VisualElement e, string name = null, params string[] classes) => e.Query<VisualElement>(name, classes).First();
        public static VisualElement Q(this VisualElement e, string name = null, string className = null) => e.Query<VisualElement>(name, className).First();
        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, params string[] classes) where T : VisualElement => new UQueryBuilder<T>(e, name, classes?.Length > 0 ? classes : null);
        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement => new UQueryBuilder<T>(e, name, className == null ? null : new[] { className });
        public static UQueryBuilder<VisualElement> Query(this VisualElement e, string name = null, params string[] classes) => e.Query<VisualElement>(name, classes);
        public static UQueryBuilder<VisualElement> Query(this VisualElement e, string name = null, string className = null) => e.Query<VisualElement>(name, className);
    }
}
