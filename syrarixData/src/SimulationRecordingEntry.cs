/*
 * Describes one simulation recording: its number, creation time, file path, frame information and
 * two time bindings, one for the playhead and one for the total length. Setters go through
 * SetProperty, and several of them clamp or replace bad input before storing it. Create builds a
 * complete entry from a start and end time, setting both bindings' ranges, positions and units at
 * once.
 */
using System;

namespace syrarix.Data
{
    public sealed class SimulationRecordingEntry : BindableBase
    {
        private int _number;
        private DateTime _createdAt;
        private string _filePath = string.Empty;
        private string _analysisKind = string.Empty;
        private string _payloadKind = string.Empty;
        private bool _hasPersistedFrames;
        private int _frameCount;
        /// <summary>
        /// Defaults to 1 second. The setter never stores less than 1/24 second.
        /// </summary>
        private double _playbackDurationSeconds = 1;
        private double _timeUnitScale = 1;

        public Guid Id { get; set; } = Guid.NewGuid();
        public BooleanBinding IsExpanded { get; } = new BooleanBinding { Active = false };
        public BooleanBinding IsLive { get; } = new BooleanBinding { Active = false };

        /// <summary>
        /// Starts with the empty range 0..0. Create widens it to the recording's duration.
        /// </summary>
        public NumericalBinding TimelinePosition { get; } = new NumericalBinding
        {
            Name = "Time",
            MinValue = 0,
            MaxValue = 0,
            CurrentValue = 0,
            Increment = 1,
            Unit = Unit.None,
        };

        public NumericalBinding TotalDuration { get; } = new NumericalBinding
        {
            Name = "Duration",
            MinValue = 0,
            MaxValue = 0,
            CurrentValue = 0,
            Increment = 1,
            Unit = Unit.None,
        };

        public int Number
        {
            get => _number;
            set => SetProperty(ref _number, value);
        }

        /// <summary>
        /// Computed from Number on each read.
        /// </summary>
        public string Title => $"Recording {Number}";

        public string AnalysisKind
        {
            get => _analysisKind;
            set => SetProperty(ref _analysisKind, value);
        }

        public DateTime CreatedAt
        {
            get => _createdAt;
            set => SetProperty(ref _createdAt, value);
        }

        public string FilePath
        {
            get => _filePath;
            set => SetProperty(ref _filePath, value);
        }

        public string PayloadKind
        {
            get => _payloadKind;
            // A null value is stored as an empty string.
            set => SetProperty(ref _payloadKind, value ?? string.Empty);
        }

        public bool HasPersistedFrames
        {
            get => _hasPersistedFrames;
            set => SetProperty(ref _hasPersistedFrames, value);
        }

        public int FrameCount
        {
            get => _frameCount;
            // A negative count is stored as 0.
            set => SetProperty(ref _frameCount, Math.Max(0, value));
        }

        public double PlaybackDurationSeconds
        {
            get => _playbackDurationSeconds;
            // For example, 0.01 becomes 1/24 ≈ 0.0417, while 2 is kept.
            set => SetProperty(ref _playbackDurationSeconds, Math.Max(1.0 / 24, value));
        }

        public double TimeUnitScale
        {
            get => _timeUnitScale;
            // Zero, negative values and NaN all become 1, because none of them satisfies value >
            // 0.
            set => SetProperty(ref _timeUnitScale, value > 0 ? value : 1);
        }

        /// <summary>
        /// Reads the total binding's current value and reports 0 if it is negative.
        /// </summary>
        public double Duration => Math.Max(0, TotalDuration.CurrentValue);

        public static SimulationRecordingEntry Create(
            string analysisKind,
            int number,
            DateTime createdAt,
            double startTime,
            double endTime,
            Unit timelineUnit,
            double timeUnitScale,
            double playbackDurationSeconds,
            string filePath,
            bool hasPersistedFrames = false,
            int frameCount = 0,
            string payloadKind = "")
        {
            // For example, start 2 and end 10 give 8. An end before the start gives 0.
            var duration = Math.Max(0, endTime - startTime);
            // The nested initializers set members on the existing get-only bindings rather than
            // replacing them. The playhead starts at the end, since its CurrentValue equals the
            // duration. The clamping setters above also run here, so a zero timeUnitScale is
            // stored as 1.
            return new SimulationRecordingEntry
            {
                AnalysisKind = analysisKind,
                Number = number,
                CreatedAt = createdAt,
                FilePath = filePath,
                TimeUnitScale = timeUnitScale,
                PlaybackDurationSeconds = playbackDurationSeconds,
                HasPersistedFrames = hasPersistedFrames,
                FrameCount = frameCount,
                PayloadKind = payloadKind ?? string.Empty,
                TimelinePosition =
                {
                    MinValue = 0,
                    MaxValue = duration,
                    CurrentValue = duration,
                    Unit = timelineUnit,
                },
                TotalDuration =
                {
                    MinValue = 0,
                    MaxValue = Math.Max(duration, 0),
                    CurrentValue = duration,
                    Unit = timelineUnit,
                },
            };
        }
    }

}
