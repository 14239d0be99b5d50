namespace Dravilor.Workspace.Models
{
    /// <summary>A MIDI project (.exmip): one row per sample, steps in ticks of 32 per beat.</summary>
    public class MidiProject
    {
        public int Version { get; set; } = 1;
        public string Name { get; set; } = string.Empty;
        public double Bpm { get; set; } = 120;
        public int BeatsPerBar { get; set; } = 4;
        public int Bars { get; set; } = 1;
        public List<MidiProjectRow> Rows { get; set; } = new();

        public static MidiProject CreateDefault(string name) => new() { Name = name };
    }

    public class MidiProjectRow
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        public string ContentType { get; set; } = string.Empty;
        public double Duration { get; set; }
        public double Volume { get; set; } = 1;
        public List<int> Steps { get; set; } = new();
        /// <summary>Weight (0..1) of a step, keyed by its tick; a step without one plays at full weight.</summary>
        public Dictionary<int, double> StepWeights { get; set; } = new();
    }
}
