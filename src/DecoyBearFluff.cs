using UnityEngine;

namespace BrilaNex
{
    /// <summary>
    /// A puff of stuffing bursting out of the teddy bear when it falls apart.
    /// One burst of small brown and tan flakes that tumble and settle.
    /// <br/>Built right in code, like <see cref="CompassShatter"/>. Local, light, and it removes itself.
    /// </summary>
    internal static class DecoyBearFluff
    {
        // A plain sprite material, shared by every burst.
        private static Material material;

        /// <summary>
        /// One burst at a world point. Does nothing if the Sprites/Default shader can't be found.
        /// The object removes itself after 3 s.
        /// </summary>
        internal static void Spawn(Vector3 at)
        {
            // The material is made once and reused. If the shader lookup fails it stays null, so
            // the next call tries again.
            if (material == null)
            {
                Shader shader = Shader.Find("Sprites/Default");
                if (shader == null) return;
                material = new Material(shader) { name = "HMP Bear Fluff" };
            }

            // Kept inactive while it is set up, so the new system cannot start playing on the
            // default settings before the ones below are in place.
            GameObject go = new GameObject("Decoy Bear Fluff");
            go.SetActive(false);
            go.transform.position = at;

            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.playOnAwake = false;
            main.loop = false;
            main.duration = 0.1f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.0f, 2.2f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.0f, 3.5f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.02f, 0.06f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            // Two colours, brown and tan: each flake picks one between them.
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.55f, 0.33f, 0.17f), new Color(0.95f, 0.88f, 0.75f));
            // The burst carries the motion and light gravity pulls it down. World space,
            // so the flakes stay where the bear burst.
            main.gravityModifier = 0.15f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Room above the single 70-flake burst; a burst larger than this would be cut short.
            main.maxParticles = 120;

            var emission = ps.emission;
            // No steady stream: every flake comes from the one burst at time 0.
            emission.rateOverTime = 0f;
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 70) });

            // From a small sphere around the spot, not a single point.
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.1f;

            // Speed is capped and damped, so the flakes slow down and drift.
            var limit = ps.limitVelocityOverLifetime;
            limit.enabled = true;
            limit.dampen = 0.15f;
            // Above 0.4 m/s, part of the extra speed (the 0.15 dampen) is taken off, so a 3.5 m/s
            // flake soon drifts.
            limit.limit = 0.4f;

            // They fade out over the last part of their life rather than vanishing at once.
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.7f), new GradientAlphaKey(0f, 1f) });
            // Alpha stays full until 70% of a flake's life, then falls to zero. A 2 s flake fades
            // over its last 0.6 s.
            col.color = new ParticleSystem.MinMaxGradient(grad);

            // Tumbling as they fall.
            var rot = ps.rotationOverLifetime;
            rot.enabled = true;
            // Each flake spins at a random rate between -4 and 4 radians per second.
            rot.z = new ParticleSystem.MinMaxCurve(-4f, 4f);

            ParticleSystemRenderer pr = go.GetComponent<ParticleSystemRenderer>();
            pr.sharedMaterial = material;
            pr.renderMode = ParticleSystemRenderMode.Billboard;

            go.SetActive(true);
            ps.Play();
            // 3 s outlasts every flake: the last can start at 0.1 s and live 2.2 s, so all are
            // gone by 2.3 s.
            Object.Destroy(go, 3f);
        }
    }
}
