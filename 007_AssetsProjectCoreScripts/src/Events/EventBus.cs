#define BREAD_AND_BLADES_QA_AUDIT

using System;
using System.Collections.Generic;
using Assets.Project.Core.Scripts.QA;
using UnityEngine;

namespace Assets.Project.Core.Scripts.Events
{
    /// <summary>
    /// Barramento pub/sub com tipos (sem strings magicas). Gameplay publica um
    /// fato; sistemas independentes escutam sem se referenciar (baixo acoplamento).
    /// Nao depende de UnityEngine.Object, entao funciona na edicao e na build.
    /// O barramento vive em genericos estaticos, que o Domain Reload do editor
    /// nao limpa por conta propria — o reset abaixo cobre as duas situacoes.
    /// </summary>
    public static class EventBus
    {
        /// <summary>
        /// Arrays are copy-on-write. Every change builds a new array, so a Publish already running
        /// keeps iterating the array it started with.
        /// </summary>
        private static readonly Dictionary<Type, IHandler[]> Handlers = new Dictionary<Type, IHandler[]>();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => Handlers.Clear();

        /// <summary>
        /// Registra um ouvinte. O <paramref name="owner"/> (nome do mod ou "core")
        /// permite tirar de uma vez todos os ouvintes de um dono com
        /// <see cref="UnsubscribeOwner"/>.
        /// Retorna um Subscription: descartar = desinscrever (idempotente).
        /// </summary>
        public static IDisposable Subscribe<T>(Action<T> callback, string owner = null)
        {
            if (callback == null) throw new ArgumentNullException(nameof(callback));
            var handler = new Handler<T>(callback, owner);
            Handlers.TryGetValue(typeof(T), out var current);
            int count = current != null ? current.Length : 0;
            var next = new IHandler[count + 1];
            if (count > 0) Array.Copy(current, next, count);
            next[count] = handler;
            Handlers[typeof(T)] = next;
            // The subscription keeps the exact type, so Dispose can find the handler's array
            // directly.
            return new Subscription(typeof(T), handler);
        }

        /// <summary>
        /// Desinscreve TODOS os ouvintes de um dono. Ouvintes marcados no meio de um
        /// Publish deixam de executar de imediato.
        /// </summary>
        public static void UnsubscribeOwner(string owner)
        {
            if (string.IsNullOrEmpty(owner)) return;
            // Takes a snapshot of the keys because the loop writes back into Handlers.
            foreach (var type in new List<Type>(Handlers.Keys))
            {
                var current = Handlers[type];
                var kept = new List<IHandler>(current.Length);
                foreach (var handler in current)
                {
                    // Setting the flag stops the handler in any Publish already iterating the old
                    // array. A null owner never matches.
                    if (handler.Owner == owner) handler.Removed = true;
                    else kept.Add(handler);
                }
                // Types left with no handlers keep an empty array, so Publish iterates nothing and
                // CountHandlers returns 0.
                if (kept.Count != current.Length) Handlers[type] = kept.ToArray();
            }
        }

        /// <summary>
        /// Publica o fato em ordem de inscricao. O audit de QA roda antes do
        /// retorno antecipado de "sem ouvinte", entao tambem ve fatos sem leitor.
        /// A lista de ouvintes e trocada a cada inscricao/remocao, entao a
        /// iteracao em curso nao e afetada; um ouvinte removido no meio do
        /// Publish para de executar de imediato (flag).
        /// </summary>
        public static void Publish<T>(T evt)
        {
            // This runs before the lookup, so events with no listener are audited too.
            QaAudit.Event(evt);

            IHandler[] list;
            // Lookup uses the static type T, not evt's runtime type. Publish<object> reaches only
            // object subscribers.
            if (!Handlers.TryGetValue(typeof(T), out var found)) return;
            list = found;

            // Handlers subscribed during this call are not in the array, so they first run on the
            // next Publish.
            foreach (var handler in list)
            {
                if (handler.Removed) continue;
                try
                {
                    ((Handler<T>)handler).Callback(evt);
                }
                catch (Exception e)
                {
                    // Um sistema com bug nao derruba os demais.
                    string tail = handler.Owner != null ? " (dono: " + handler.Owner + ")" : "";
                    // After logging, the loop continues with the remaining handlers.
                    Debug.LogError($"[EventBus] Erro num handler de {typeof(T).Name}{tail}: {e}");
                }
            }
        }

        /// <summary>
        /// Quantidade de ouvintes por tipo (publisher sem ouvinte = fato morto).
        /// Uso so em diagnostico/teste, nunca em caminho quente.
        /// </summary>
        public static int CountHandlers<T>()
        {
            return Handlers.TryGetValue(typeof(T), out var found) ? found.Length : 0;
        }

        private static void Remove(Type type, IHandler handler)
        {
            // The flag is set first, so the handler stays silent even if UnsubscribeOwner already
            // took it out of the array.
            handler.Removed = true;
            if (!Handlers.TryGetValue(type, out var current)) return;
            int index = Array.IndexOf(current, handler);
            if (index < 0) return;
            // index was found, so current has at least one element.
            var next = new IHandler[current.Length - 1];
            Array.Copy(current, 0, next, 0, index);
            Array.Copy(current, index + 1, next, index, current.Length - index - 1);
            Handlers[type] = next;
        }

        private interface IHandler
        {
            string Owner { get; }
            bool Removed { get; set; }
        }

        private sealed class Handler<T> : IHandler
        {
            public readonly Action<T> Callback;
            public string Owner { get; }
            public bool Removed { get; set; }

            public Handler(Action<T> callback, string owner)
            {
                Callback = callback;
                Owner = owner;
            }
        }

        private sealed class Subscription : IDisposable
        {
            private readonly Type _type;
            private IHandler _handler;

            public Subscription(Type type, IHandler handler)
            {
                _type = type;
                _handler = handler;
            }

            public void Dispose()
            {
                // A second Dispose does nothing.
                if (_handler == null) return;
                Remove(_type, _handler);
                _handler = null;
            }
        }
    }
}
