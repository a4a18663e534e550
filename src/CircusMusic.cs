/*
 * Synthesises a mono calliope clip at 22050 Hz: 48 melody notes of 0.58 s each, about 27.8 s, with
 * one bass note under every three melody notes.
 */
using UnityEngine;

namespace CircusLabyrinth;

/// <summary>Synthesises an original calliope loop.</summary>
public static class CircusMusic
{
    public static AudioClip Create()
    {
        int[] melody = { 69, 72, 76, 75, 72, 69, 68, 71, 74, 76, 74, 71, 69, 72, 77, 76, 72, 69,
            65, 69, 72, 71, 68, 64, 69, 76, 81, 80, 76, 72, 71, 74, 77, 76, 74, 71,
            72, 69, 65, 64, 68, 71, 69, 64, 57, 64, 68, 71 };
        int[] bass = { 45, 45, 44, 44, 45, 45, 41, 40, 45, 45, 43, 40, 41, 40, 45, 40 };
        const int rate = 22050;
        const float note = .58f;
        // 48 * 0.58 * 22050 gives 613,872 samples.
        int samples = Mathf.RoundToInt(melody.Length * note * rate);
        float[] pcm = new float[samples];
        for (int i = 0; i < samples; i++)
        {
            float t = (float)i / rate;
            float z = t / note;
            int n = Mathf.Min((int)z, melody.Length - 1), bn = Mathf.Min(n / 3, bass.Length - 1);
            // Notes are MIDI numbers: 440 * 2^((n - 69) / 12) maps 69 to 440 Hz and 72 to about
            // 523 Hz; p is the position within the note, from 0 to 1.
            float p = z - n, f = 440 * Mathf.Pow(2, (melody[n] - 69) / 12f);
            // Each note rises over its first 4% and then decays exponentially.
            float envelope = Mathf.Clamp01(p / .04f) * Mathf.Exp(-p * 2.8f);
            float vibrato = .003f / 32 * Mathf.Sin(t * 32);
            float lead = (Mathf.Sin((t + vibrato) * f * Mathf.PI * 2)
                + .35f * Mathf.Sin(t * f * Mathf.PI * 4)
                + .16f * Mathf.Sin(t * f * Mathf.PI * 6)) * envelope * .14f;
            float bassF = 440 * Mathf.Pow(2, (bass[bn] - 69) / 12f);
            // The bass pulse is louder on the first of each three melody notes.
            float beat = Mathf.Exp(-p * 5) * (n % 3 == 0 ? .13f : .04f);
            pcm[i] = lead + Mathf.Sin(t * bassF * Mathf.PI * 2) * beat;
        }
        // Fades the first and last 2646 samples, 0.12 s, so the clip starts and ends without a
        // click.
        int ramp = 2646; for (int i = 0; i < ramp; i++) { pcm[i] *= i / (float)ramp; pcm[samples - 1 - i] *= i / (float)ramp; }
        var clip = AudioClip.Create("CircusLabyrinth_OriginalCalliope", samples, 1, rate, false);
        clip.SetData(pcm, 0);
        return clip;
    }
}
