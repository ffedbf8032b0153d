/*
 * Starts audio capture for a named app at a given sample rate, pushing byte chunks into write and
 * returning an IMicrophoneCapture, alongside a Supported flag.
 */
namespace Talvelor.Shell.Core.Native;

public interface IAppAudio
{
    bool Supported { get; }

    IMicrophoneCapture Start(string app, int sampleRate, Action<ReadOnlyMemory<byte>> write);
}
