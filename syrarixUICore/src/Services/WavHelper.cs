/*
 * Wraps raw PCM bytes in a 44-byte RIFF/WAVE header with one fmt chunk and one data chunk, writing
 * every number little-endian; the defaults match the 16 kHz mono 16-bit format MicrophoneService
 * captures.
 */
namespace syrarix.UI.Core.Services;

public static class WavHelper
{
    /// <summary>
    /// Example: one second of 16 kHz mono 16-bit audio is 32000 bytes, giving byteRate 32000,
    /// blockAlign 2, RIFF size 32036 and a 32044-byte result. The input is copied unchanged, so its
    /// layout must already match the given parameters.
    /// </summary>
    public static byte[] PcmToWav(byte[] pcmData, int sampleRate = 16000, int channels = 1, int bitsPerSample = 16)
    {
        int byteRate = sampleRate * channels * bitsPerSample / 8;
        int blockAlign = channels * bitsPerSample / 8;
        int dataSize = pcmData.Length;
        // The RIFF size counts everything after its own 8-byte tag and size field: the 36
        // remaining header bytes plus the data.
        int chunkSize = 36 + dataSize;

        byte[] wav = new byte[44 + dataSize];
        int pos = 0;

        // RIFF header
        wav[pos++] = (byte)'R'; wav[pos++] = (byte)'I'; wav[pos++] = (byte)'F'; wav[pos++] = (byte)'F';
        WriteInt32(wav, ref pos, chunkSize);
        wav[pos++] = (byte)'W'; wav[pos++] = (byte)'A'; wav[pos++] = (byte)'V'; wav[pos++] = (byte)'E';

        // fmt sub-chunk
        wav[pos++] = (byte)'f'; wav[pos++] = (byte)'m'; wav[pos++] = (byte)'t'; wav[pos++] = (byte)' ';
        WriteInt32(wav, ref pos, 16); // Sub-chunk size
        WriteInt16(wav, ref pos, 1);  // PCM format
        WriteInt16(wav, ref pos, (short)channels);
        WriteInt32(wav, ref pos, sampleRate);
        WriteInt32(wav, ref pos, byteRate);
        WriteInt16(wav, ref pos, (short)blockAlign);
        WriteInt16(wav, ref pos, (short)bitsPerSample);

        // data sub-chunk
        wav[pos++] = (byte)'d'; wav[pos++] = (byte)'a'; wav[pos++] = (byte)'t'; wav[pos++] = (byte)'a';
        WriteInt32(wav, ref pos, dataSize);
        Array.Copy(pcmData, 0, wav, pos, dataSize);

        return wav;
    }

    /// <summary>
    /// Writes the least significant byte first, as RIFF requires, and advances pos by 4.
    /// </summary>
    private static void WriteInt32(byte[] buffer, ref int pos, int value)
    {
        buffer[pos++] = (byte)(value & 0xFF);
        buffer[pos++] = (byte)((value >> 8) & 0xFF);
        buffer[pos++] = (byte)((value >> 16) & 0xFF);
        buffer[pos++] = (byte)((value >> 24) & 0xFF);
    }

    private static void WriteInt16(byte[] buffer, ref int pos, short value)
    {
        buffer[pos++] = (byte)(value & 0xFF);
        buffer[pos++] = (byte)((value >> 8) & 0xFF);
    }
}
