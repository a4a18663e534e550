/*
 * Drives lighting, fog and exposure for one side of the circus area, interior or exterior, as
 * chosen at Initialize. Initialize sets HDRP lamp intensities from the geometry's lumen values and
 * builds a global volume with fixed exposure and volumetric fog; outdoors it also adds dim
 * moonlight. Update switches that volume fully on or off depending on whether the local player is
 * on this instance's side. Outdoors it also thins the fog with distance from the ship, and on both
 * sides it keeps only the nearest lamps lit, with flicker. The lamp buffers are sized once, from
 * the lamp count at Initialize.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Unity.Netcode;

namespace CircusLabyrinth
{
    public sealed class CircusAtmosphere : MonoBehaviour
    {
        private CircusGeometry geometry;
        private bool inside;
        private float nextTick;
        private float[] distances;
        private int[] lightOrder;
        private Volume volume;
        private Fog fog;

        public void Initialize(CircusGeometry builder, bool interior)
        {
            geometry = builder;
            inside = interior;
            distances = new float[builder.Lamps.Count];
            lightOrder = new int[builder.Lamps.Count];
            for (var index = 0; index < builder.Lamps.Count; index++)
            {
                // Lamp i takes LampLumens[i], so the two lists must share order and LampLumens
                // must be at least as long.
                builder.Lamps[index].gameObject.AddComponent<HDAdditionalLightData>().SetIntensity(builder.LampLumens[index], LightUnit.Lumen);
            }
            var profile = ScriptableObject.CreateInstance<VolumeProfile>();
            var exposure = profile.Add<Exposure>(true);
            exposure.mode.Override(ExposureMode.Fixed);
            exposure.fixedExposure.Override(inside ? 2.0f : 2.3f);
            fog = profile.Add<Fog>(true);
            fog.enabled.Override(true);
            fog.enableVolumetricFog.Override(true);
            // A lower mean free path gives denser fog. The interior keeps 38, while Update
            // overwrites the outdoor 65 on each throttled tick that has a local player.
            fog.meanFreePath.Override(inside ? 38f : 65f);
            fog.albedo.Override(new Color(.23f, .29f, .35f));
            fog.baseHeight.Override(transform.position.y - 2f);
            fog.maximumHeight.Override(transform.position.y + 100f);
            var visual = profile.Add<VisualEnvironment>(true);
            visual.skyType.Override(0);
            visual.skyAmbientMode.Override(SkyAmbientMode.Static);
            var adjustments = profile.Add<ColorAdjustments>(true);
            adjustments.postExposure.Override(0f);
            adjustments.saturation.Override(-7f);
            volume = gameObject.AddComponent<Volume>();
            volume.isGlobal = true;
            // The volume starts at weight 0 with a very high priority, so once Update raises its
            // weight to 1 this profile wins over lower-priority volumes.
            volume.priority = 10000f;
            volume.weight = 0f;
            var mask = gameObject.AddComponent<BoxCollider>();
            mask.isTrigger = true;
            mask.center = inside ? new Vector3(0f, 45f, 0f) : new Vector3(-16f, 45f, -94f);
            mask.size = inside ? new Vector3(240f, 150f, 240f) : new Vector3(345f, 150f, 440f);
            volume.sharedProfile = profile;
            volume.blendDistance = 0f;

            if (!inside)
            {
                var moonlight = new GameObject("CircusMoonlight");
                moonlight.transform.SetParent(transform, false);
                moonlight.transform.localRotation = Quaternion.Euler(60f, -35f, 0f);
                var sun = moonlight.AddComponent<Light>();
                sun.type = LightType.Directional;
                sun.color = new Color(.43f, .57f, .8f);
                sun.shadows = LightShadows.None;
                moonlight.AddComponent<HDAdditionalLightData>().SetIntensity(0.06f, LightUnit.Lux);
                var fillLight = new GameObject("CircusMoonFill");
                fillLight.transform.SetParent(transform, false);
                fillLight.transform.localRotation = Quaternion.Euler(24f, 145f, 0f);
                var fill = fillLight.AddComponent<Light>();
                fill.type = LightType.Directional;
                fill.color = new Color(.30f, .47f, .53f);
                fill.shadows = LightShadows.None;
                fillLight.AddComponent<HDAdditionalLightData>().SetIntensity(0.015f, LightUnit.Lux);
            }
        }

        private void Update()
        {
            if (geometry == null) return;
            var local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            // The weight is set every frame, before the throttle, so crossing between inside and
            // outside takes effect at once.
            volume.weight = local != null && CircusPlugin.Active && local.isInsideFactory == inside ? 1f : 0f;
            if (Time.unscaledTime < nextTick) return;
            nextTick = Time.unscaledTime + .12f;
            if (!inside && local != null)
            {
                var localPosition = transform.InverseTransformPoint(local.transform.position);
                localPosition.y = 0f;
                // Horizontal distance from the ship is mapped to 0..1 between 22 and 62 units,
                // then smoothstepped. At 42 units both values are 0.5 and the mean free path is
                // 147.5; at 22 or less it is 230, and at 62 or more it is 65.
                var proximity = Mathf.Clamp01(((localPosition - CircusGeometry.Ship).magnitude - 22f) / 40f);
                var smooth = proximity * proximity * (3f - 2f * proximity);
                fog.meanFreePath.value = 230f - 165f * smooth;
            }
            // Server time keeps flicker phases aligned across clients; without a network manager,
            // local time is used.
            var networkTime = NetworkManager.Singleton != null ? NetworkManager.Singleton.ServerTime.Time : Time.time;
            for (var index = 0; index < geometry.Lamps.Count; index++)
            {
                var lamp = geometry.Lamps[index];
                lightOrder[index] = index;
                distances[index] = lamp != null && local != null ? (lamp.transform.position - local.transform.position).sqrMagnitude : float.MaxValue;
                // Indoors, a lamp is dropped from selection when it lies outside the band from 3.5
                // units below the player to 12.5 units above.
                if (inside && local != null && lamp != null && Mathf.Abs(lamp.transform.position.y - local.transform.position.y - 4.5f) > 8f)
                    distances[index] = float.MaxValue;
                if (lamp != null) lamp.enabled = false;
            }
            // Sorts the distances and carries the lamp indices along with them, so lightOrder[k]
            // is the k-th nearest lamp. Every lamp was just switched off, and only the lamps
            // chosen below come back on.
            System.Array.Sort(distances, lightOrder);
            for (var selected = 0; selected < System.Math.Min(28, lightOrder.Length); selected++)
            {
                var index = lightOrder[selected];
                var lamp = geometry.Lamps[index];
                // 3025 is 55 squared, so at most 28 lamps within 55 units stay on; entries set to
                // float.MaxValue are skipped.
                if (lamp == null || distances[selected] > 3025f) continue;
                var phase = (networkTime + index * 11.731) % 29.0;
                // Each lamp's 29-second cycle is offset by 11.731 seconds per index. During its
                // first 0.8 seconds, time is cut into slots of 1/18 second, and the lamp goes dark
                // when slot plus index is divisible by 3; for example, index 0 at phase 0.1 is in
                // slot 1 and stays lit.
                var outage = CircusPlugin.Flicker.Value && phase < .8 && ((int)(phase * 18 + index) % 3) == 0;
                lamp.enabled = !outage;
            }
        }
    }
}
