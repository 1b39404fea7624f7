/*
 * Plays the revival embers and chime at a world point when the camera is within 45 m, each gated
 * by its presentation setting. The particles live on a temporary GameObject that is destroyed
 * after 4 s together with its material. The chime is synthesised on first use and cached for later
 * calls.
 */
using UnityEngine;

namespace RevivalStone;

internal static class Effects
{
    private static AudioClip chime;

    internal static void Play(Vector3 point)
    {
        // With no main camera or a distant point, both effects are skipped.
        if (!Camera.main || Vector3.Distance(Camera.main.transform.position, point) > 45) return;
        if (Plugin.Configs.ShowEffects)
        {
            GameObject emitter = new GameObject("Revival embers");
            emitter.transform.position = point;
            Object.Destroy(emitter, 4);
            ParticleSystem particles = emitter.AddComponent<ParticleSystem>();
            // Stopped and cleared first so nothing from the default settings is emitted.
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = particles.main;
            main.loop = false;
            main.startLifetime = 1.8f;
            main.startSize = .07f;
            main.gravityModifier = .07f;
            ParticleSystem.EmissionModule burst = particles.emission;
            // Automatic emission is off, so all 96 particles come from the Emit loop below.
            burst.enabled = false;
            Shader shader = Shader.Find("Sprites/Default");
            if (shader)
            {
                Material mat = new Material(shader);
                emitter.GetComponent<ParticleSystemRenderer>().sharedMaterial = mat;
                Object.Destroy(mat, 4);
            }
            particles.Play();
            for (int i = 0; i < 96; ++i)
            {
                // Each step adds 2.4 rad around a 0.7 m ring. Speed cycles through 12 steps from 1
                // to 2.65, and colour cycles through 7 shades from red toward yellow.
                float a = i * 2.4f;
                particles.Emit(new ParticleSystem.EmitParams
                {
                    position = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * .7f,
                    velocity = Vector3.up * (1 + i % 12 * .15f),
                    startColor = Color.Lerp(Color.red, Color.yellow, i % 7 / 7f)
                }, 1);
            }
        }
        if (!Plugin.Configs.PlaySound) return;
        // Play a generated clip so no game sound asset is needed.
        if (!chime)
        {
            // 44100 samples at 22050 Hz make a two-second mono clip. Each sample ramps up over the
            // first 25 ms, decays by exp(-3t) and sums three weighted sines.
            float[] wave = new float[44100];
            for (int i = 0; i < wave.Length; ++i)
            {
                double time = i / 22050.0;
                wave[i] = (float)(System.Math.Min(time * 40, 1) * System.Math.Exp(-3 * time)
                    * (.45 * System.Math.Sin(2764.6 * time) + .25 * System.Math.Sin(4146.9 * time) + .17 * System.Math.Sin(5529.2 * time)));
            }
            chime = AudioClip.Create("Return", wave.Length, 1, 22050, false);
            chime.SetData(wave, 0);
        }
        AudioSource.PlayClipAtPoint(chime, point + Vector3.up, .8f);
    }
}
