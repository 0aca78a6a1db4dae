// Stand-in for UnityEngine's audio (AudioClip, AudioSource): clips keep their samples, sources
// keep their settings and whether they play. Nothing is heard.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public class AudioClip : Object
{
    private float[] _data;
    public int samples { get; private set; }
    public int channels { get; private set; }
    public int frequency { get; private set; }

    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
        new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };

    public bool SetData(Il2CppStructArray<float> data, int offsetSamples)
    {
        Array.Copy(data.Items, 0, _data, offsetSamples * channels, Math.Min(data.Length, _data.Length - offsetSamples * channels));
        return true;
    }
    public bool GetData(Il2CppStructArray<float> data, int offsetSamples)
    {
        Array.Copy(_data, offsetSamples * channels, data.Items, 0, Math.Min(data.Length, _data.Length - offsetSamples * channels));
        return true;
    }
}

public class AudioSource : Behaviour
{
    public AudioClip clip { get; set; }
    public bool loop { get; set; }
    public bool playOnAwake { get; set; } = true;
    public float volume { get; set; } = 1f;
    public float spatialBlend { get; set; }
    public bool isPlaying { get; private set; }

    /// <summary>
    /// Only sets the flag: nothing is heard, and isPlaying stays true past the clip's end, unlike
    /// Unity.
    /// </summary>
    public void Play() => isPlaying = true;
    public void Pause() => isPlaying = false;
    public void PlayOneShot(AudioClip c, float volumeScale) => isPlaying = true;

    /// <summary>A temporary source at pos, playing c.</summary>
    public static void PlayClipAtPoint(AudioClip c, Vector3 pos, float volume)
    {
        // Never destroyed, unlike Unity, which removes it after the clip.
        var go = new GameObject("One shot audio");
        go.transform.position = pos;
        AudioSource s = go.AddComponent<AudioSource>();
        s.clip = c; s.volume = volume; s.spatialBlend = 1f;
        s.Play();
    }
}
