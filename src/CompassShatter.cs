using UnityEngine;

namespace BrilaNex
{
    /// <summary>
    /// The compass breaking: a burst of small shards from where it broke and a brief flash
    /// of light, both gone after a moment. Sizes scale with the compass; the shards are
    /// tinted between pale steel and warm brass.
    /// </summary>
    internal static class CompassShatter
    {
        private static Material material;

        internal static void Spawn(Vector3 at, float size)
        {
            if (material == null)
            {
                // Without the shader there is no effect at all, and a later break tries again. The
                // material is then cached for every break.
                var shader = Shader.Find("Sprites/Default");

                if (shader == null)
                    return;

                material = new Material(shader) { name = "HMP Compass Shards" };
            }

            // Effect size relative to a reference compass of 0.23, clamped to 0.4–3×. For example,
            // a size of 0.46 gives scale 2.
            float scale = Mathf.Clamp(size / 0.23f, 0.4f, 3f);
            var go = new GameObject("Compass Shatter");
            // Set up while inactive, so the particle system doesn't start before it is
            // configured and the light is added.
            go.SetActive(false);
            go.transform.position = at;

            var ps = go.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.playOnAwake = false;
            main.loop = false;
            main.duration = 0.1f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 1.1f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.8f * scale, 3f * scale);
            main.startSize = new ParticleSystem.MinMaxCurve(0.008f * scale, 0.022f * scale);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.8f, 0.95f, 1.0f, 0.85f), new Color(0.95f, 0.75f, 0.35f, 1f));
            main.gravityModifier = 1.2f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 80;

            var emission = ps.emission;
            emission.rateOverTime = 0f;
            // One burst of 45 shards at the start and no steady emission. Together with the 0.1 s
            // duration and no looping, this makes the effect a single pop.
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 45) });

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.04f * scale;

            var fade = ps.colorOverLifetime;
            fade.enabled = true;
            var g = new Gradient();

            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.6f), new GradientAlphaKey(0f, 1f) });
            fade.color = new ParticleSystem.MinMaxGradient(g);

            var spin = ps.rotationOverLifetime;
            spin.enabled = true;
            spin.z = new ParticleSystem.MinMaxCurve(-12f, 12f);

            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material;
            renderer.renderMode = ParticleSystemRenderMode.Billboard;

            // The flash: a point light that dies in a quarter of a second.
            var flash = new GameObject("Glint");
            flash.transform.SetParent(go.transform, false);
            var light = flash.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(0.85f, 0.95f, 1.0f);
            light.range = 1.2f * scale;
            light.intensity = 2.5f;
            light.shadows = LightShadows.None;

            go.AddComponent<ShatterLife>().glint = light;
            // Activated only after all settings are in place. Play is called explicitly because
            // playOnAwake is off.
            go.SetActive(true);
            ps.Play();
            // Two seconds outlasts the longest shard life of 1.1 s plus the burst.
            Object.Destroy(go, 2f);
        }

        private class ShatterLife : MonoBehaviour
        {
            public Light glint;
            private float t;

            private void Update()
            {
                t += Time.deltaTime;

                if (glint != null)
                    glint.intensity = Mathf.Max(0f, 2.5f * (1f - t / 0.25f));
            }
        }
    }
}
