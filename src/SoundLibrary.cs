using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace BrilaNex;

/// <summary>
/// The mod's sounds: 44.1 kHz, mono, 16-bit files embedded in the plugin's assembly under
/// <c>BrilaNex.Assets.</c>, turned into clips the first time they're asked for and cached.
/// </summary>
internal static class SoundLibrary
{
    private const int SampleRate = 44100;

    private static readonly Dictionary<string, AudioClip> cache = new Dictionary<string, AudioClip>();

    /// <summary>
    /// The clip for a sound, named by its path and file name, e.g. <c>"decoy_bear_love.pcm"</c>. Reads
    /// the mod's own sound from its embedded file.
    /// </summary>
    internal static AudioClip Get(string file)
    {
        // The cache is keyed by the path as given, so the same file spelled differently is loaded
        // again.
        if (cache.TryGetValue(file, out AudioClip clip)) return clip;

        string resource = "BrilaNex.Assets." + file;
        using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource);
        // A missing resource returns null and is not cached, so it is looked up again on every
        // call.
        if (stream == null)
        {
            Plugin.Log.LogError($"Embedded sound '{resource}' is missing.");
            return null;
        }

        byte[] pcm = new byte[stream.Length];
        int got = 0;
        // Read may return fewer bytes than asked, so it loops until the buffer is full or the
        // stream ends.
        while (got < pcm.Length)
        {
            int n = stream.Read(pcm, got, pcm.Length - got);
            if (n <= 0) break;
            got += n;
        }

        // 16-bit little-endian mono samples, read from every byte that came in.
        float[] samples = new float[got / 2];
        for (int i = 0; i < samples.Length; i++)
            samples[i] = (short)(pcm[2 * i] | (pcm[2 * i + 1] << 8)) / 32768f;

        clip = AudioClip.Create(Path.GetFileNameWithoutExtension(file), samples.Length, 1, SampleRate, false);
        clip.SetData(samples, 0);
        // Keeps the cached clip from being freed by Unity's unused-asset cleanup while the cache
        // still holds it.
        clip.hideFlags = HideFlags.DontUnloadUnusedAsset;

        cache[file] = clip;
        return clip;
    }
}
