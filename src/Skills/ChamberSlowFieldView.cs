/*
 * Builds the client-side look of a slow field when ChamberKitEvents dispatches FieldSpawned. Spawn
 * creates a host and places the field art or placeholder under it. For real art with a texture, it
 * swaps in a ground disc with its own material. Update then fades that material and destroys the
 * host, and OnDestroy frees the material and plays the end sound.
 */
using System;
using BepInEx;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.Scripting;
using UnityEngine.SceneManagement;

namespace ChamberMod.Skills
{
    /// <summary>The slow field's look on every client: the registered field art (or a gold
    /// placeholder), laid as a ground disc when the art has a texture, fading out over its last
    /// second and removed after 7 s, with start and end sounds.</summary>
    public sealed class ChamberSlowFieldView : MonoBehaviour
    {
        float _age;
        Material _fade;
        Color _fadeColor;
        Color _fadeEmission;

        internal static void Spawn(Vector3 position)
        {
            var host = new GameObject("ChamberSlowFieldView");
            host.transform.position = position;
            var v = host.AddComponent<ChamberSlowFieldView>();
            {
                // Width of the placeholder or art in units; the ground disc below uses half of it,
                // 11.7, as its radius.
                var size = 23.4f;
                {
                    var disc = ChamberKitAssets.Spawn(
                        ChamberKitAssets.FieldPrefab,
                        position,
                        Quaternion.identity,
                        new Vector3(size, 0.1f, size),
                        PrimitiveType.Cylinder,
                        new Color(0.9f, 0.75f, 0.2f, 0.4f)
                    );
                    disc.transform.SetParent(host.transform, true);
                    var decalMap = ChamberFieldFx.FieldTexture(ChamberKitAssets.SourceMaterial(
                        ChamberKitAssets.FieldPrefab
                    ));
                    var rend = disc.GetComponentInChildren<Renderer>();
                    // The name suffix is the one ChamberKitAssets gives placeholders, so the gold
                    // cylinder never takes the decal path. Without a texture, the disc stays as
                    // spawned and disappears at 7 s with no fade.
                    if (decalMap && rend && !disc.name.EndsWith("(placeholder)", StringComparison.Ordinal))
                    {
                        // Works on a copy so fading does not change the shared material of the
                        // registered prefab.
                        var m = new Material(rend.sharedMaterial);
                        m.mainTexture = decalMap;
                        m.color = new Color(0.25f, 0.25f, 0.25f, 1f);
                        m.SetTexture("_EmissionMap", ChamberFieldFx.FieldGlow);
                        m.SetColor("_EmissionColor", Color.white * 0.9f);
                        // Hides the spawned art so only the ground disc shows.
                        rend.enabled = false;
                        ChamberFieldFx.GroundDisc(m, position, 11.7f)
                            .transform.SetParent(host.transform, true);
                        v._fade = m;
                        v._fadeColor = m.color;
                        v._fadeEmission = m.GetColor("_EmissionColor");
                    }
                }
            }
            ChamberAudio.FieldStarted(position);
        }

        void Update()
        {
            ChamberFieldFx.Tick();
            _age += Time.deltaTime;
            if (_fade && _age > ChamberKit.FieldDuration)
            {
                // a falls from 1 to 0 over FieldFadeOut once FieldDuration has passed; halfway
                // through the fade, every colour channel and the emission are at half.
                var a = 1f - Mathf.Clamp01((_age - ChamberKit.FieldDuration) / ChamberKit.FieldFadeOut);
                _fade.color = new Color(_fadeColor.r * a, _fadeColor.g * a, _fadeColor.b * a, _fadeColor.a * a);
                _fade.SetColor("_EmissionColor", _fadeEmission * a);
            }
            if (_age >= 7f)
                Destroy(gameObject);
        }

        void OnDestroy()
        {
            // the material copy made at spawn goes with the view
            if (_fade) Destroy(_fade);
            ChamberAudio.FieldEnded(transform.position);
        }
    }
}
