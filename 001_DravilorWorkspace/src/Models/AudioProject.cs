/*
 * Serializable shape of an audio project. Initializers give every instance a version, tempo, metre
 * and non-null lists even when those fields are never set.
 */
namespace Dravilor.Workspace.Models
{
    /// <summary>An audio project (.exap): sources in the project's .data folder placed as clips on tracks.</summary>
    public class AudioProject
    {
        public int Version { get; set; } = 1;
        public string Name { get; set; } = string.Empty;
        public double Bpm { get; set; } = 120;
        public int BeatsPerBar { get; set; } = 4;
        public List<AudioProjectSource> Sources { get; set; } = new();
        public List<AudioProjectTrack> Tracks { get; set; } = new();

        /// <summary>
        /// A new project gets 120 BPM, 4 beats per bar and a single metronome track at volume 0.5,
        /// with no sources or clips.
        /// </summary>
        public static AudioProject CreateDefault(string name) => new()
        {
            Name = name,
            Tracks = { new AudioProjectTrack { Name = "Metronome", IsMetronome = true, Volume = 0.5 } }
        };
    }

    public class AudioProjectSource
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        public string ContentType { get; set; } = string.Empty;
        public double Duration { get; set; }
        /// <summary>Workspace-relative path of the MIDI project whose output.wav this source copies.</summary>
        public string? MidiProjectPath { get; set; }
        public string? MidiOutputHash { get; set; }
    }

    public class AudioProjectTrack
    {
        public string Name { get; set; } = string.Empty;
        public bool IsMetronome { get; set; }
        /// <summary>
        /// Defaults to 1; CreateDefault sets the metronome track to 0.5 instead.
        /// </summary>
        public double Volume { get; set; } = 1;
        public List<AudioProjectClip> Clips { get; set; } = new();
    }

    public class AudioProjectClip
    {
        public string SourceId { get; set; } = string.Empty;
        public double Start { get; set; }
        public double SourceOffset { get; set; }
        public double Duration { get; set; }
        /// <summary>
        /// Defaults to 1 when a clip is created without a gain.
        /// </summary>
        public double Gain { get; set; } = 1;
    }
}
