/*
 * Captures system audio at a given sample rate, streaming bytes into write and returning an
 * IMicrophoneCapture.
 */
namespace Talvelor.Shell.Core.Native;

public interface ISystemAudio
{
    IMicrophoneCapture Start(int sampleRate, Action<ReadOnlyMemory<byte>> write);
}
