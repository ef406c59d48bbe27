// Stand-in for NAudio.Extras, which NuGet does not serve here: a sound read once into memory and an
// engine that mixes such sounds into one output that keeps playing, handed on to NAudio's own readers,
// mixer and output device.
using System.IO;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace NAudio.Extras
{
    public class CachedSound
    {
        /// <summary>
        /// Reads the whole file as floating-point samples.
        /// </summary>
        public CachedSound(string audioFileName)
        {
            using (var reader = new AudioFileReader(audioFileName))
            using (var buffer = new MemoryStream())
            {
                reader.CopyTo(buffer);
                this.WaveFormat = reader.WaveFormat;
                this.AudioData = buffer.ToArray();
            }
        }

        public byte[] AudioData { get; }
        public WaveFormat WaveFormat { get; }
    }

    public class AudioPlaybackEngine
    {
        private readonly IWavePlayer outputDevice = new WaveOut();
        private readonly MixingSampleProvider mixer = new MixingSampleProvider(WaveFormat.CreateIeeeFloatWaveFormat(44100, 2)) { ReadFully = true };

        /// <summary>
        /// The mixer reads silence when it has no input, so the device plays on between sounds.
        /// </summary>
        public AudioPlaybackEngine()
        {
            outputDevice.Init(mixer);
            outputDevice.Play();
        }

        /// <summary>
        /// Mixes the sound in from its start, made stereo and resampled to the mixer's format.
        /// </summary>
        public void PlaySound(CachedSound sound)
        {
            ISampleProvider input = new RawSourceWaveStream(sound.AudioData, 0, sound.AudioData.Length, sound.WaveFormat).ToSampleProvider();
            if (input.WaveFormat.Channels == 1)
            {
                input = new MonoToStereoSampleProvider(input);
            }
            if (input.WaveFormat.SampleRate != mixer.WaveFormat.SampleRate)
            {
                input = new WdlResamplingSampleProvider(input, mixer.WaveFormat.SampleRate);
            }
            mixer.AddMixerInput(input);
        }
    }
}
