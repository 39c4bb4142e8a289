// Stands in for the game's AudioManager (Assembly-CSharp): the singleton that holds the game's
// audio mixer groups (sound, music, microphone, text-to-speech, persistent sounds).
using System;
using UnityEngine;
using UnityEngine.Audio;

public class AudioManager : MonoBehaviour
{
    [ThreadStatic] public static AudioManager instance;

    public AudioMixerGroup MasterMixerGroup;
    public AudioMixerGroup SoundMasterGroup;
    public AudioMixerGroup MusicMasterGroup;
    public AudioMixerGroup MicrophoneSoundGroup;
    public AudioMixerGroup MicrophoneSpectateGroup;
    public AudioMixerGroup TTSSoundGroup;
    public AudioMixerGroup PersistentSoundGroup;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Host: the world's audio manager with its mixer groups.</summary>
    public static AudioManager CreateForWorld()
    {
        var go = new GameObject("AudioManager");
        UnityEngine.Object.DontDestroyOnLoad(go);
        var am = go.AddComponent<AudioManager>();
        instance = am;
        am.MasterMixerGroup = new AudioMixerGroup("Master");
        am.SoundMasterGroup = new AudioMixerGroup("Sound");
        am.MusicMasterGroup = new AudioMixerGroup("Music");
        am.MicrophoneSoundGroup = new AudioMixerGroup("Microphone");
        am.MicrophoneSpectateGroup = new AudioMixerGroup("Microphone Spectate");
        am.TTSSoundGroup = new AudioMixerGroup("TTS");
        am.PersistentSoundGroup = new AudioMixerGroup("Persistent");
        return am;
    }
}
