/*
 * Builds an image library on disk as a Unity coroutine. ExportAll walks every givable item and
 * every creature id that has a prefab, and drives PhotoPrefab for each one step by step.
 * PhotoPrefab clones the prefab under a far-off inactive holder, strips it down to renderers, and
 * lets RenderPhoto shoot it twice on a private layer. ComposeTransparent turns the black and white
 * shots into a cropped transparent PNG, and an item whose photo fails falls back to SpriteToPng on
 * its game icon. Progress is published through Running and Status, a JSON string rebuilt before
 * each step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using AIs;
using UnityEngine;
using UnityEngine.Rendering;

namespace GreenHellTikTokMod
{
    /// Gera uma biblioteca de ícones: uma imagem por item (o ícone do jogo) e uma foto
    /// de cada bicho (o modelo 3D renderizado com transparência). As fotos são feitas
    /// instanciando o prefab num canto distante da cena com uma câmera exclusiva e
    /// fundo duplo (duas capturas com fundos preto e branco) para obter o alpha.
    internal static class IconExporter
    {
        volatile public static bool Running = false;
        /// <summary>
        /// Status is replaced by a whole new string each time, so a reader gets either the old text
        /// or the new one, never a mix. The initial value has no failed or current fields until the
        /// first SetStatus.
        /// </summary>
        volatile public static string Status = "{\"running\":false,\"done\":0,\"total\":0}";

        private static void SetStatus(bool running, int done, int total, string current, int failed)
        {
            Status = "{\"running\":" + (running ? "true" : "false") + ",\"done\":" + done +
                     ",\"total\":" + total + ",\"failed\":" + failed + ",\"current\":" + Json.Str(current) + "}";
        }

        /// Coroutine principal: processa item por item e bicho por bicho, liberando
        /// os prefabs instanciados a cada iteração (para não saturar memória).
        public static IEnumerator ExportAll(string dir)
        {
            Running = true;
            string itemsDir = Path.Combine(dir, "items");
            string aiDir = Path.Combine(dir, "ai");
            Directory.CreateDirectory(itemsDir);
            Directory.CreateDirectory(aiDir);

            // Both lists are built up front so total is known before the first photo, and done
            // climbs from 0 to total.
            List<ItemInfo> items = new List<ItemInfo>(GameCatalog.GivableItems());
            List<string> ais = new List<string>();
            foreach (AI.AIID v in Enum.GetValues(typeof(AI.AIID)))
            {
                // Only ids with a prefab are queued, so total counts just the creatures that will
                // be attempted; None and BambooCrab are left out.
                if (v != AI.AIID.None && v != AI.AIID.BambooCrab && GameCatalog.HasPrefab(v.ToString()))
                    ais.Add(v.ToString());
            }
            int total = items.Count + ais.Count;
            int done = 0, failed = 0;
            // The icon sprite dictionary is fetched once and reused for every fallback lookup.
            var icons = ItemsManager.Get().m_ItemIconsSprites;

            foreach (ItemInfo info in items)
            {
                string id = info.m_ID.ToString();
                string path = Path.Combine(itemsDir, id + ".png");
                bool ok = false;
                SetStatus(true, done, total, id, failed);
                // The callback sets ok, which stays false if PhotoPrefab finds no prefab, renders
                // nothing or throws.
                var photo = PhotoPrefab(id, path, false, r => ok = r);
                // C# forbids yield return inside a try that has a catch, so the inner iterator is
                // stepped by hand with only MoveNext and Current inside the try. An exception ends
                // this one photo without stopping the whole export.
                while (true)
                {
                    object step;
                    try
                    {
                        if (!photo.MoveNext()) break;
                        step = photo.Current;
                    }
                    catch (Exception e) { Plugin.Log.LogWarning("[ÍCONES] Item " + id + ": " + e.Message); break; }
                    yield return step;
                }
                // Only when the 3D photo failed is the 2D sprite written to the same path, and
                // that then counts as success.
                if (!ok)
                {
                    // Alternativa: o sprite 2D do ícone do jogo.
                    try
                    {
                        Sprite sprite;
                        if (!String.IsNullOrEmpty(info.m_IconName) && icons.TryGetValue(info.m_IconName, out sprite))
                        {
                            File.WriteAllBytes(path, SpriteToPng(sprite));
                            ok = true;
                        }
                    }
                    catch (Exception e) { Plugin.Log.LogWarning("[ÍCONES] Ícone do item " + id + ": " + e.Message); }
                }
                // done always advances and failed only when neither route wrote a file, so done -
                // failed is the number of images produced.
                if (!ok) failed++;
                done++;
            }

            foreach (string id in ais)
            {
                string path = Path.Combine(aiDir, id + ".png");
                SetStatus(true, done, total, id, failed);
                bool ok = false;
                var photo = PhotoPrefab(id, path, true, r => ok = r);
                while (true)
                {
                    object step;
                    try
                    {
                        if (!photo.MoveNext()) break;
                        step = photo.Current;
                    }
                    catch (Exception e) { Plugin.Log.LogWarning("[ÍCONES] Bicho " + id + ": " + e.Message); break; }
                    yield return step;
                }
                if (!ok) failed++;
                done++;
            }

            // Frees assets left behind by the many clones that were instantiated and destroyed,
            // once every entry has been handled.
            Resources.UnloadUnusedAssets();
            SetStatus(false, done, total, "", failed);
            Running = false;
            Plugin.Log.LogInfo("[ÍCONES] Biblioteca gerada: " + (done - failed) + " imagens (" + failed + " falharam)");
        }

        /// Recorte do sprite 2D (alternativa quando a foto 3D falha).
        private static byte[] SpriteToPng(Sprite sprite)
        {
            // The whole atlas texture is blitted into a temporary render texture so its pixels can
            // be read even when the source texture is not CPU-readable; then only textureRect is
            // copied out. A 64×64 sprite at (128,0) in a 1024×1024 atlas gives a 1024×1024 render
            // texture and a 64×64 PNG.
            Texture tex = sprite.texture;
            Rect r = sprite.textureRect;
            var rt = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32,
                                                RenderTextureReadWrite.sRGB);
            RenderTexture saved = RenderTexture.active;
            try
            {
                Graphics.Blit(tex, rt);
                RenderTexture.active = rt;
                Texture2D cropped = new Texture2D((int)r.width, (int)r.height, TextureFormat.ARGB32, false);
                cropped.ReadPixels(new Rect(r.x, r.y, r.width, r.height), 0, 0);
                cropped.Apply();
                byte[] png = cropped.EncodeToPNG();
                UnityEngine.Object.Destroy(cropped);
                return png;
            }
            finally
            {
                // Restoring the previous active render texture and releasing the temporary one
                // happens even if reading or encoding throws.
                RenderTexture.active = saved;
                RenderTexture.ReleaseTemporary(rt);
            }
        }

        // Canto de fotografia: camada que nada na cena usa, bem longe do mundo.
        private const int PhotoLayer = 31;
        /// <summary>
        /// Every capture is a PhotoSize×PhotoSize square, and ComposeTransparent uses the same
        /// value to turn a pixel index into x and y.
        /// </summary>
        private const int PhotoSize = 384;

        /// Instancia o prefab num canto distante isolado, aguarda 1 frame da engine e
        /// fotografa com fundo duplo. Callback negativo quando falha (nos itens, o chamador usa o sprite 2D).
        private static IEnumerator PhotoPrefab(string id, string path, bool animated, Action<bool> result)
        {
            GameObject prefab = GreenHellGame.Instance.GetPrefab(id);
            // No prefab gives a negative result without waiting a frame, which for items triggers
            // the sprite fallback.
            if (prefab == null) { result(false); yield break; }

            // O holder começa INATIVO: o prefab é instanciado sem nunca acordar (Awake /
            // Start de gameplay, spawners, IA, áudio) para ele não aparecer na cena real.
            GameObject holder = new GameObject("TikTokPhoto_" + id);
            holder.SetActive(false);
            // The holder sits 4000 units up, away from the play area, and the clone is zeroed to
            // its origin so the bounds measured later belong to this object alone.
            holder.transform.position = new Vector3(0f, 4000f, 0f);
            GameObject go = UnityEngine.Object.Instantiate(prefab, holder.transform);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;

            // Stripping happens while still inactive, and the layer is set before activation, so
            // when the clone wakes only render components remain and they are already on
            // PhotoLayer.
            StripToVisuals(go);
            SetLayer(holder, PhotoLayer);
            holder.SetActive(true);

            yield return null; // 1 frame: engine registra o objeto
            if (animated) yield return null; // extra para o bicho entrar em pose idle
            try
            {
                // Creatures are shot from a lower angle (0.45) than items (0.90); RenderPhoto adds
                // this much upward tilt to the view direction.
                byte[] png = RenderPhoto(holder, animated ? 0.45f : 0.90f);
                if (png != null) { File.WriteAllBytes(path, png); result(true); }
                else result(false);
            }
            finally
            {
                // The holder is destroyed even when rendering or writing the file throws.
                UnityEngine.Object.Destroy(holder);
            }
        }

        /// Reduz o prefab aos componentes de render.
        private static void StripToVisuals(GameObject go)
        {
            // There are three passes because a component that another one requires cannot be
            // removed while its dependant remains; each pass clears one more layer of such links.
            // Failures are swallowed, so a stubborn component only costs its own removal, not the
            // photo.
            for (int pass = 0; pass < 3; pass++)
            {
                foreach (Component c in go.GetComponentsInChildren<Component>(true))
                {
                    if (c == null || c is Transform || c is Renderer || c is MeshFilter || c is Animator || c is LODGroup)
                        continue;
                    try { UnityEngine.Object.DestroyImmediate(c); } catch { }
                }
            }
            // updateWhenOffscreen keeps skinned meshes animating and their bounds current even
            // though no game camera sees them, and RenderPhoto relies on those bounds when
            // measuring.
            foreach (SkinnedMeshRenderer smr in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                smr.updateWhenOffscreen = true;
            foreach (ParticleSystemRenderer psr in go.GetComponentsInChildren<ParticleSystemRenderer>(true))
                psr.enabled = false; // partículas não entram na foto
        }

        private static void SetLayer(GameObject go, int layer)
        {
            // Passing true includes disabled children, so they also end up on the photo layer.
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = layer;
        }

        /// Renderiza o holder (todos os filhos, na camada de foto) em duas passadas (preto)
        /// e (branco) e extrai o alpha comparando. <c>null</c> quando não captura.
        private static byte[] RenderPhoto(GameObject holder, float viewHeight)
        {
            // Bounds start from the first enabled non-particle renderer rather than from a default
            // Bounds, which would drag the world origin into the box.
            Bounds bounds = new Bounds();
            bool found = false;
            foreach (Renderer r in holder.GetComponentsInChildren<Renderer>())
            {
                if (!r.enabled || r is ParticleSystemRenderer) continue;
                if (found) bounds.Encapsulate(r.bounds);
                else { bounds = r.bounds; found = true; }
            }
            // Nothing visible, or a box whose diagonal is under 0.01, gives null and so a failed
            // photo.
            if (!found || bounds.size.sqrMagnitude < 1e-4f)
                return null;

            GameObject camGo = new GameObject("TikTokPhotoCam");
            GameObject keyGo = new GameObject("TikTokPhotoKey");
            GameObject fillGo = new GameObject("TikTokPhotoFill");
            RenderTexture rt = RenderTexture.GetTemporary(PhotoSize, PhotoSize, 24, RenderTextureFormat.ARGB32,
                                                          RenderTextureReadWrite.sRGB);
            bool oldFog = RenderSettings.fog;
            AmbientMode oldAmbientMode = RenderSettings.ambientMode;
            Color oldAmbientLight = RenderSettings.ambientLight;
            RenderTexture savedRT = RenderTexture.active;
            try
            {
                Camera cam = camGo.AddComponent<Camera>();
                // The camera stays disabled and renders only when RenderOnce calls Render, and its
                // culling mask sees nothing but PhotoLayer.
                cam.enabled = false;
                cam.cullingMask = 1 << PhotoLayer;
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.fieldOfView = 30f;
                cam.nearClipPlane = 0.05f;
                cam.farClipPlane = 500f;
                cam.allowHDR = false;
                cam.allowMSAA = false;
                cam.targetTexture = rt;

                // The view comes from the front-right and above, in the holder's own frame.
                Vector3 dir = (holder.transform.forward + holder.transform.right * 0.8f + Vector3.up * viewHeight).normalized;
                float radius = bounds.extents.magnitude;
                // The bounding sphere must fit the 30° vertical field of view, so distance is the
                // radius over sin 15° plus 2%. A radius of 1 gives 1 / 0.2588 × 1.02 ≈ 3.94.
                float dist = radius / Mathf.Sin(15f * Mathf.Deg2Rad) * 1.02f;
                cam.transform.position = bounds.center + dir * dist;
                cam.transform.LookAt(bounds.center);

                Light key = keyGo.AddComponent<Light>();
                key.type = LightType.Directional;
                key.intensity = 1.15f;
                key.cullingMask = 1 << PhotoLayer; // luzes não afetam a cena do jogo durante a foto
                // The key light shines from the camera side, tilted down. The weaker fill points
                // the opposite way, lighting the object from behind.
                key.transform.rotation = Quaternion.LookRotation(-dir + Vector3.down * 0.6f);
                Light fill = fillGo.AddComponent<Light>();
                fill.type = LightType.Directional;
                fill.intensity = 0.5f;
                fill.cullingMask = 1 << PhotoLayer;
                fill.transform.rotation = Quaternion.LookRotation(dir + Vector3.down * 0.2f);

                // Fog, ambient mode and ambient colour are global, so they become a flat grey only
                // around the two renders and are restored in finally.
                RenderSettings.fog = false;
                RenderSettings.ambientMode = AmbientMode.Flat;
                RenderSettings.ambientLight = new Color(0.5f, 0.5f, 0.5f);

                // The same view is rendered over black and then over white. Pixels that stay the
                // same are opaque, and pixels that follow the background are see-through.
                Color32[] blackPass = RenderOnce(cam, rt, Color.black);
                Color32[] whitePass = RenderOnce(cam, rt, Color.white);
                return ComposeTransparent(blackPass, whitePass);
            }
            finally
            {
                RenderSettings.fog = oldFog;
                RenderSettings.ambientMode = oldAmbientMode;
                RenderSettings.ambientLight = oldAmbientLight;
                RenderTexture.active = savedRT;
                RenderTexture.ReleaseTemporary(rt);
                UnityEngine.Object.Destroy(camGo);
                UnityEngine.Object.Destroy(keyGo);
                UnityEngine.Object.Destroy(fillGo);
            }
        }

        private static Color32[] RenderOnce(Camera cam, RenderTexture rt, Color background)
        {
            cam.backgroundColor = background;
            cam.Render();
            // ReadPixels copies from whichever render texture is active, so rt is made active
            // after rendering.
            RenderTexture.active = rt;
            Texture2D tex = new Texture2D(PhotoSize, PhotoSize, TextureFormat.ARGB32, false);
            tex.ReadPixels(new Rect(0, 0, PhotoSize, PhotoSize), 0, 0);
            tex.Apply();
            Color32[] pixels = tex.GetPixels32();
            UnityEngine.Object.Destroy(tex); // Color32[] é C#, sobrevive ao Destroy do Unity
            return pixels;
        }

        /// alpha = 1 − diferença média entre as duas passadas; cor = passada preta / alpha
        /// (restaura a cor real do material). Recorta e exporta PNG.
        private static byte[] ComposeTransparent(Color32[] black, Color32[] white)
        {
            Color32[] outPixels = new Color32[black.Length];
            int minX = PhotoSize, minY = PhotoSize, maxX = -1, maxY = -1;
            // For each pixel, diff is the average channel gap between the white and black shots.
            // Background, black 0 against white 255: diff 1, alpha 0. Solid surface, same colour
            // in both: alpha 1. Partial cover, black 60 against white 188: diff ≈0.502, alpha
            // ≈0.498, colour 60/0.498 ≈ 120.
            for (int i = 0; i < black.Length; i++)
            {
                Color32 b = black[i], w = white[i];
                float diff = ((w.r - b.r) + (w.g - b.g) + (w.b - b.b)) / 765f;
                float alpha = Mathf.Clamp01(1f - diff);
                // Alpha under 0.02, about 5 of 255, becomes fully transparent and does not widen
                // the crop box.
                if (alpha < 0.02f)
                {
                    outPixels[i] = new Color32(0, 0, 0, 0);
                    continue;
                }
                outPixels[i] = new Color32(
                    (byte)Mathf.Clamp(b.r / alpha, 0f, 255f),
                    (byte)Mathf.Clamp(b.g / alpha, 0f, 255f),
                    (byte)Mathf.Clamp(b.b / alpha, 0f, 255f),
                    (byte)(alpha * 255f));
                // Pixels run row by row, so index i is column i % PhotoSize and row i / PhotoSize,
                // with rows counted from the bottom as Unity textures store them.
                int px = i % PhotoSize, py = i / PhotoSize;
                if (px < minX) minX = px;
                if (px > maxX) maxX = px;
                if (py < minY) minY = py;
                if (py > maxY) maxY = py;
            }
            if (maxX < 0) return null; // nada foi desenhado

            // The box grows by 6 pixels on each side, clamped to the image. Columns 100–200 become
            // 94–206, which is 113 wide.
            const int pad = 6;
            minX = Mathf.Max(0, minX - pad);
            minY = Mathf.Max(0, minY - pad);
            maxX = Mathf.Min(PhotoSize - 1, maxX + pad);
            maxY = Mathf.Min(PhotoSize - 1, maxY + pad);
            int cropWidth = maxX - minX + 1, cropHeight = maxY - minY + 1;
            Color32[] crop = new Color32[cropWidth * cropHeight];
            for (int row = 0; row < cropHeight; row++)
                Array.Copy(outPixels, (minY + row) * PhotoSize + minX, crop, row * cropWidth, cropWidth);

            Texture2D cropTex = new Texture2D(cropWidth, cropHeight, TextureFormat.ARGB32, false);
            cropTex.SetPixels32(crop);
            cropTex.Apply();
            byte[] png = cropTex.EncodeToPNG();
            UnityEngine.Object.Destroy(cropTex);
            return png;
        }
    }
}
