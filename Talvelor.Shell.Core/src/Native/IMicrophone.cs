/*
 * Captures a named device at a given sample rate, streaming bytes into write; Devices lists the
 * MicrophoneDevice entries.
 */
namespace Talvelor.Shell.Core.Native;

public interface IMicrophone
{
    IMicrophoneCapture Start(int sampleRate, string device, Action<ReadOnlyMemory<byte>> write);
    IReadOnlyList<MicrophoneDevice> Devices();
}
