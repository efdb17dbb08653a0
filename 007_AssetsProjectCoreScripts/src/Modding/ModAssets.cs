using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Assets.Project.Core.Scripts.Modding
{
    // Acesso às imagens de um mod. Tudo o que este loader cria (textura/sprite de uma imagem)
    // é entregue pra destruição no próximo hot reload. O cache por caminho é só pra
    // economizar: mesmo caminho = mesmo sprite, enquanto ele estiver vivo.
    public static class ModAssets
    {
        // Limites da imagem: 4 MB de arquivo e 2048 de lado.
        public const long MaxImageBytes = 4L * 1024 * 1024;
        public const int MaxImageSize = 2048;

        /// <summary>
        /// The cache is keyed by the exact path string, so two spellings of one file load twice.
        /// </summary>
        private static readonly Dictionary<string, Sprite> SpriteCache = new Dictionary<string, Sprite>();

        // Texturas e sprites criados na carga atual.
        private static readonly List<UnityEngine.Object> Owned = new List<UnityEngine.Object>();

        // Imagem do mod como Sprite (PNG/JPG, até 4 MB, até 2048×2048). Lança
        // InvalidDataException se a imagem não serve.
        public static Sprite LoadSprite(string fullPath, float pixelsPerUnit = 100f)
        {
            Sprite cached;
            // A sprite destroyed by a reload counts as null and is loaded again.
            if (SpriteCache.TryGetValue(fullPath, out cached) && cached != null) return cached;

            // ORDEM IMPORTA: extensão primeiro (nada de ler arquivo que nunca vai decodar)...
            string ext = Path.GetExtension(fullPath).ToLowerInvariant();
            if (ext != ".png" && ext != ".jpg" && ext != ".jpeg")
                throw new InvalidDataException("formato de imagem '" + ext + "' não suportado (use .png ou .jpg)");

            // ...depois o tamanho do ARQUIVO (nada de ler um .png de 500 MB inteiro pra RAM)...
            var info = new FileInfo(fullPath);
            // For example, a 5 MB file is reported as 5120 KB against the 4096 KB limit.
            if (info.Length > MaxImageBytes)
                throw new InvalidDataException(string.Format("imagem com {0} KB passa do limite de {1} KB", info.Length / 1024, MaxImageBytes / 1024));

            // ...só agora os bytes — e as dimensões só depois de decodar.
            byte[] data = File.ReadAllBytes(fullPath);
            // The 2×2 size is a placeholder that LoadImage replaces. The true argument drops the
            // CPU-side pixel copy after upload.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = Path.GetFileName(fullPath) };
            if (!ImageConversion.LoadImage(texture, data, true))
            {
                // A texture from a failed load is destroyed here, because it never reaches Owned.
                Destroy(texture);
                throw new InvalidDataException("imagem corrompida ou em formato não reconhecido");
            }
            if (texture.width > MaxImageSize || texture.height > MaxImageSize)
            {
                // The size is read before Destroy, for the message.
                int w = texture.width, h = texture.height;
                Destroy(texture);
                throw new InvalidDataException(string.Format("imagem {0}×{1} passa do limite de {2}×{3}", w, h, MaxImageSize, MaxImageSize));
            }
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;

            // The sprite covers the whole texture and is pivoted at its centre.
            var sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), pixelsPerUnit);
            sprite.name = texture.name;
            // Only images that passed every check are handed to the reload.
            Owned.Add(texture);
            Owned.Add(sprite);
            SpriteCache[fullPath] = sprite;
            return sprite;
        }

        // Início de recarga: entrega os objetos da carga anterior e zera o cache. O caller
        // destrói os retornados depois.
        internal static List<UnityEngine.Object> BeginReload()
        {
            // The list is copied before clearing, so the caller can destroy the old objects after
            // new ones are created.
            var old = new List<UnityEngine.Object>(Owned);
            Owned.Clear();
            // Clearing the cache makes the next load build fresh sprites instead of returning ones
            // about to be destroyed.
            SpriteCache.Clear();
            return old;
        }

        internal static void DestroyAll(List<UnityEngine.Object> objects)
        {
            foreach (UnityEngine.Object obj in objects) Destroy(obj);
        }

        private static void Destroy(UnityEngine.Object obj)
        {
            if (obj == null) return;
            if (Application.isPlaying) UnityEngine.Object.Destroy(obj);
            else UnityEngine.Object.DestroyImmediate(obj);
        }
    }
}
