using System.Collections.Generic;

namespace Assets.Project.Core.Scripts.Audio
{
    /// <summary>
    /// Música pela área e por cima a batalha: quem começa uma batalha faz o hold e o fim
    /// faz o release. Toca a batalha aberta mais recente; sem nenhuma, a da área.
    /// </summary>
    public sealed class MusicSelection
    {
        /// <summary>
        /// A list keeps holds in order, so the last entry is always the most recent open battle.
        /// </summary>
        private readonly List<KeyValuePair<object, string>> _battles =
            new List<KeyValuePair<object, string>>();

        public string Area { get; set; }
        public bool InBattle => _battles.Count > 0;

        public string Current => _battles.Count > 0
            ? _battles[_battles.Count - 1].Value
            : Area;

        public void Hold(object owner, string soundId)
        {
            if (owner == null || string.IsNullOrEmpty(soundId)) return;

            // A repeat hold by the same owner moves it to the top with the new id.
            Release(owner);
            _battles.Add(new KeyValuePair<object, string>(owner, soundId));
        }

        public void Release(object owner)
        {
            for (int i = _battles.Count - 1; i >= 0; i--)
                if (_battles[i].Key == owner)
                    _battles.RemoveAt(i);
        }

        public void Clear()
        {
            _battles.Clear();
            // Clear also drops the area track, so Current becomes null.
            Area = null;
        }
    }
}
