/*
 * Hangs a viewer-handle label over a spawned creature. Attach adds a NameTag component to the
 * creature and builds a tag object under it with two TextMesh layers. Each frame, LateUpdate moves
 * that tag above the creature, turns it to face the main camera, scales it with distance and hides
 * it beyond MaxDistance. When the AI is gone or dead, the tag and the component remove themselves.
 * The font is loaded once and shared by every tag.
 */
using System;
using AIs;
using UnityEngine;

namespace GreenHellTikTokMod
{
    /// Tabuleta com o usuário da live pendurada acima do bicho. Dois TextMesh (contorno
    /// preto + texto colorido) presos a um objeto próprio que acompanha o bicho; sobe na
    /// escala do bicho, vira para a câmera do jogo e fica oculta à distância.
    internal class NameTag : MonoBehaviour
    {
        private const float MaxDistance = 45f;
        private static Font font;

        private AI ai;
        private Transform tag;
        private float height;

        /// Prende a tabuleta ao prefab da IA.
        public static void Attach(GameObject obj, AI ai, string user, bool ally)
        {
            if (obj == null || ai == null || String.IsNullOrEmpty(user)) return;
            if (font == null)
            {
                // Fonte embutida do Unity: Arial.ttf ou, na falta dela, LegacyRuntime.ttf.
                font = Resources.GetBuiltinResource<Font>("Arial.ttf")
                    ?? Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                // If neither built-in font loads, no tag is made at all.
                if (font == null) return;
            }
            NameTag nt = obj.AddComponent<NameTag>();
            nt.ai = ai;
            nt.height = EstimateHeight(obj);

            // Allies get a star prefix, and any leading @ is stripped before one is added. Text
            // over 26 characters is cut to 25 plus an ellipsis, so it is never longer than 26.
            string text = (ally ? "★ " : "") + "@" + user.TrimStart('@');
            if (text.Length > 26) text = text.Substring(0, 25) + "…";

            GameObject root = new GameObject("TikTokNameTag");
            nt.tag = root.transform;
            nt.tag.SetParent(obj.transform, false);
            // The dark copy is shifted slightly right, down and back, so it reads as a shadow
            // behind the coloured text.
            MakeText(root.transform, text, new Color(0f, 0f, 0f, 0.85f), new Vector3(0.015f, -0.015f, 0.01f));
            MakeText(root.transform, text,
                     ally ? new Color(0.35f, 1f, 0.55f) : new Color(1f, 0.7f, 0.25f), Vector3.zero);
        }

        private static void MakeText(Transform parent, string text, Color color, Vector3 offset)
        {
            GameObject go = new GameObject("Text");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = offset;
            TextMesh tm = go.AddComponent<TextMesh>();
            tm.text = text;
            tm.font = font;
            tm.fontSize = 64;
            tm.characterSize = 0.035f;
            tm.anchor = TextAnchor.MiddleCenter;
            tm.alignment = TextAlignment.Center;
            tm.fontStyle = FontStyle.Bold;
            tm.color = color;
            MeshRenderer mr = go.GetComponent<MeshRenderer>();
            mr.material = font.material;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
        }

        /// Altura da tabuleta a partir do bounds combinado dos renderizadores do bicho
        /// (a posição local original de um AnimalObject é imprevisível — geometria
        /// deslocada ou corpo bem abaixo do pivô; a tabuleta precisa ir ao topo real).
        private static float EstimateHeight(GameObject obj)
        {
            // top starts 1.2 above the pivot and only rises, so the result lies between 1.65 and
            // 3.95. A body reaching 2 units up gives 2 + 0.45 = 2.45.
            float top = obj.transform.position.y + 1.2f;
            foreach (Renderer r in obj.GetComponentsInChildren<Renderer>())
            {
                if (r is ParticleSystemRenderer) continue;
                top = Mathf.Max(top, r.bounds.max.y);
            }
            return Mathf.Clamp(top - obj.transform.position.y, 0.6f, 3.5f) + 0.45f;
        }

        private void LateUpdate()
        {
            if (tag == null) return;
            if (ai == null || ai.IsDead())
            {
                UnityEngine.Object.Destroy(tag.gameObject);
                UnityEngine.Object.Destroy(this);
                return;
            }
            Camera cam = Camera.main;
            if (cam == null) return;

            // Position is set in world space every frame, so the tag stays straight above the
            // pivot however the creature turns.
            tag.position = transform.position + Vector3.up * height;
            float dist = Vector3.Distance(cam.transform.position, tag.position);
            bool show = dist < MaxDistance;
            if (tag.gameObject.activeSelf != show) tag.gameObject.SetActive(show);
            if (!show) return;

            // Pointing the tag's forward away from the camera is what makes TextMesh text face the
            // viewer the right way round.
            tag.rotation = Quaternion.LookRotation(tag.position - cam.transform.position);
            // Cresce com a distância (continua legível de longe), compensando a escala do bicho.
            float s = Mathf.Clamp(dist / 12f, 0.7f, 2.2f);
            // At 24 units s is 2. Dividing by the creature's x scale keeps the world size at s, so
            // a creature scaled 2 gets a local scale of 1.
            tag.localScale = new Vector3(s, s, s) / Mathf.Max(transform.lossyScale.x, 0.01f);
        }
    }
}
