using UnityEngine;
using UnityEngine.UIElements;

namespace Assets.Project.UI.Scripts.Menus
{
    /// <summary>Escolhe a arte de um carregamento.</summary>
    public static class LoadingArt
    {
        /// <summary>Raiz das cenas: <c>Resources/UI/LoadingArt/&lt;cena&gt;</c>; o nome da
        /// pasta é o contrato, sem referência fixa no editor.</summary>
        public const string ResourceFolder = "UI/LoadingArt";
        /// <summary>Cena usada enquanto a escolhida não tiver nenhuma.</summary>
        public const string FallbackScene = "World";
        /// <summary>Última imagem sorteada, para não repetir em dois carregamentos seguidos.</summary>
        private static string _lastPicked;

        /// <summary>Limpa a anti-repetição ao iniciar o jogo.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => _lastPicked = null;

        /// <summary>Pasta de uma cena. Sem cena (testes, cenário isolado) cai no fallback.</summary>
        public static string FolderFor(string sceneName)
            => string.IsNullOrEmpty(sceneName)
                ? ResourceFolder + "/" + FallbackScene
                : ResourceFolder + "/" + sceneName;

        /// <summary>Sorteia a pasta da cena; cenas sem arte herdam a do fallback.
        /// As artes não sorteadas são descarregadas.</summary>
        public static Texture2D Pick(string sceneName)
        {
            var arts = Resources.LoadAll<Texture2D>(FolderFor(sceneName));
            // The fallback folder is tried only when this scene's folder is empty and the scene is
            // not the fallback itself.
            if ((arts == null || arts.Length == 0) && sceneName != FallbackScene)
                arts = Resources.LoadAll<Texture2D>(FolderFor(FallbackScene));
            if (arts == null || arts.Length == 0) return null;

            // -1 when the last pick is not in this set; PickIndex then draws from all of them.
            int last = System.Array.FindIndex(arts, t => t != null && t.name == _lastPicked);
            int picked = PickIndex(arts.Length, last, Random.value);
            var picked_tex = arts[picked];
            _lastPicked = picked_tex.name;
            // Every texture not picked is unloaded here. The caller owns the picked one and frees
            // it with Release.
            for (int i = 0; i < arts.Length; i++)
                if (i != picked && arts[i] != null) Resources.UnloadAsset(arts[i]);
            return picked_tex;
        }

        /// <summary>Descarrega a textura escolhida.</summary>
        public static void Release(Texture2D texture)
        {
            if (texture != null) Resources.UnloadAsset(texture);
        }

        /// <summary>Quase sempre nova, mas jamais falha só porque há poucas.</summary>
        internal static int PickIndex(int count, int lastIndex, float roll)
        {
            // With 0 or 1 items there is nothing to avoid. Callers must not index an empty set.
            if (count <= 1) return 0;
            bool hasLast = lastIndex >= 0 && lastIndex < count;
            // Draws from count-1 slots and shifts past the last index. Count 4, last 2: roll 0.6
            // gives floor(1.8)=1; roll 0.9 gives 2, shifted to 3.
            int space = hasLast ? count - 1 : count;
            // Min keeps a roll of exactly 1 inside the range: floor(1*3)=3 becomes 2.
            int picked = Mathf.Min(space - 1, Mathf.FloorToInt(Mathf.Clamp01(roll) * space));
            if (hasLast && picked >= lastIndex) picked++;
            return picked;
        }
    }

    /// <summary>Movimento suave da arte de carregamento, para a tela não parecer congelada.</summary>
    public class LoadingArtDrift
    {
        private readonly VisualElement _art;
        private readonly float _duration;
        private Texture2D _texture;
        private float _startedAt;
        private float _scaleFrom;
        private float _scaleTo;
        private Vector2 _panFrom;
        private Vector2 _panTo;

        public LoadingArtDrift(VisualElement art, float duration)
        {
            _art = art;
            _duration = duration;
        }

        public bool HasArt => _texture != null;

        /// <summary>Sorteia e inicia o par suave de escala e pan da imagem.</summary>
        public void Begin(string sceneName)
        {
            // Frees the previous texture, so calling Begin twice does not keep two loaded.
            Release();
            if (_art == null) return;
            _texture = LoadingArt.Pick(sceneName);
            if (_texture == null)
            {
                // With no art in either folder the element is hidden rather than left blank.
                _art.style.display = DisplayStyle.None;
                return;
            }
            _art.style.backgroundImage = new StyleBackground(_texture);
            _art.style.display = DisplayStyle.Flex;
            bool zoomIn = Random.value < 0.5f;
            // Scale never drops below 1.04, which overhangs each edge by 2%, more than the largest
            // 1.4% pan.
            _scaleFrom = zoomIn ? 1.04f : 1.11f;
            _scaleTo = zoomIn ? 1.11f : 1.04f;
            Vector2 direction = Random.insideUnitCircle.normalized * 1.4f;
            // insideUnitCircle can return zero, and normalizing zero stays zero, so a fixed
            // direction is used.
            if (direction == Vector2.zero) direction = new Vector2(1.4f, 0f);
            // Vertical pan is halved: at most ±1.4% across and ±0.7% down.
            direction.y *= 0.5f;
            _panFrom = -direction;
            _panTo = direction;
            // Unscaled time, so the drift keeps moving while timeScale is zero.
            _startedAt = Time.unscaledTime;
            Apply();
        }

        public void Apply()
        {
            if (_art == null || _texture == null) return;
            // A zero duration jumps straight to the end pose. After the duration the end pose
            // holds.
            float progress = _duration > 0f ? Mathf.Clamp01((Time.unscaledTime - _startedAt) / _duration) : 1f;
            float eased = progress * progress * (3f - 2f * progress);
            float scale = Mathf.Lerp(_scaleFrom, _scaleTo, eased);
            Vector2 pan = Vector2.Lerp(_panFrom, _panTo, eased);
            _art.style.scale = new Scale(new Vector2(scale, scale));
            _art.style.translate = new Translate(Length.Percent(pan.x), Length.Percent(pan.y));
        }

        /// <summary>Solta a imagem atual do elemento e a descarrega.</summary>
        public void Release()
        {
            if (_texture == null) return;
            // The background is cleared before unloading, so the element never points at an
            // unloaded texture.
            if (_art != null) _art.style.backgroundImage = StyleKeyword.None;
            LoadingArt.Release(_texture);
            _texture = null;
        }
    }
}
