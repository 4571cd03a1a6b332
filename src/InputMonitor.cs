/*
 * Keeps one recording endpoint open in shared mode while the rack meters it, so that Windows runs
 * that endpoint's capture path and the engine there sees the sound. The captured samples are not
 * kept. A monitor that cannot open its endpoint, or whose capture ends, is Finished, with the
 * failure's message in Error; the rack then drops it and tries again later.
 */
using System;
using NAudio.CoreAudioApi;
using NAudio.Wave;

sealed class InputMonitor : IDisposable
{
    readonly WasapiCapture capture;
    volatile bool finished;
    volatile string error;

    /// <summary>Starts capturing from the recording endpoint with the given Id.</summary>
    internal InputMonitor(string endpointId)
    {
        EndpointId = endpointId;
        try
        {
            using (MMDeviceEnumerator enumerator = new MMDeviceEnumerator()) capture = new WasapiCapture(enumerator.GetDevice(endpointId));
            capture.RecordingStopped += delegate(object sender, StoppedEventArgs e)
            {
                if (e.Exception != null) error = e.Exception.Message;
                finished = true;
            };
            capture.StartRecording();
        }
        catch (Exception failure) { error = failure.Message; finished = true; }
    }

    public string EndpointId { get; private set; }
    /// <summary>The capture has ended, by a failure or otherwise.</summary>
    public bool Finished { get { return finished; } }
    /// <summary>Why the capture failed, or null.</summary>
    public string Error { get { return error; } }

    public void Dispose()
    {
        if (capture != null) capture.Dispose();
    }
}
