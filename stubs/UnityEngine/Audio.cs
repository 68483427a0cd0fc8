// Stand-in for the Unity engine's audio types (AudioSource, AudioClip, AudioMixer, AudioMixerGroup).
// Nothing plays: a source only records the mixer group it outputs to.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
    }

    public sealed class AudioSource : Behaviour
    {
        [SerializeField] private AudioMixerGroup m_output;
        [SerializeField] private AudioClip m_clip;

        public AudioMixerGroup outputAudioMixerGroup
        {
            get { return m_output; }
            set { m_output = value; }
        }

        public AudioClip clip
        {
            get { return m_clip; }
            set { m_clip = value; }
        }
    }
}

namespace UnityEngine.Audio
{
    public sealed class AudioMixer : Object
    {
        internal readonly List<AudioMixerGroup> m_groups = new List<AudioMixerGroup>();

        public AudioMixer(string name) { this.name = name; }

        /// <summary>The groups whose name contains the text, ignoring case; "" finds them all.</summary>
        public AudioMixerGroup[] FindMatchingGroups(string subPath)
        {
            List<AudioMixerGroup> found = new List<AudioMixerGroup>();
            foreach (AudioMixerGroup group in m_groups)
                if (group && group.name.IndexOf(subPath ?? string.Empty, StringComparison.OrdinalIgnoreCase) >= 0) found.Add(group);
            return found.ToArray();
        }
    }

    public sealed class AudioMixerGroup : Object
    {
        private readonly AudioMixer m_mixer;

        public AudioMixerGroup(AudioMixer mixer, string name)
        {
            this.name = name;
            m_mixer = mixer;
            mixer.m_groups.Add(this);
        }

        public AudioMixer audioMixer { get { return m_mixer; } }
    }
}
