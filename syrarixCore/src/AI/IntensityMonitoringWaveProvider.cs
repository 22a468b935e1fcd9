/*
 * Passes audio through unchanged while reporting, after each read, the loudest sample in the block
 * as a level from 0 to 1; a read returning no bytes reports 0.
 */
using NAudio.Wave;

namespace syrarix.Core.AI;

public sealed class IntensityMonitoringWaveProvider : IWaveProvider
{
    private readonly IWaveProvider _source;
    public event Action<float>? OnIntensityCalculated;

    public IntensityMonitoringWaveProvider(IWaveProvider source)
    {
        _source = source;
    }

    public WaveFormat WaveFormat => _source.WaveFormat;

    public int Read(byte[] buffer, int offset, int count)
    {
        var read = _source.Read(buffer, offset, count);
        if (read > 0)
        {
            var peak = 0f;
            for (int i = 0; i < read; i += 2)
            {
                if (offset + i + 1 >= buffer.Length) break;
                // Bytes are read as 16-bit little-endian samples whatever WaveFormat says;
                // dividing by 32768 maps -32768 to exactly 1.
                short sample = (short)((buffer[offset + i + 1] << 8) | buffer[offset + i]);
                float val = Math.Abs(sample / 32768f);
                if (val > peak) peak = val;
            }
            OnIntensityCalculated?.Invoke(peak);
        }
        else
        {
            OnIntensityCalculated?.Invoke(0f);
        }
        return read;
    }
}
