/*
 * Holds decoded audio as one flat sample array plus its channel count and rate.
 */
namespace ChamberMod.Skills
{
    // decoded audio
    public sealed class ChamberWav
    {
        public int Channels;
        public int SampleRate;
        public float[] Samples; // interleaved, frame-major, -1..1

        /// <summary>
        /// Non-positive Channels gives 0; e.g. 1000 samples over 2 channels is 500 frames.
        /// </summary>
        public int FrameCount => Channels <= 0 ? 0 : Samples.Length / Channels;
    }
}
