using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using Ixletec.Core;

namespace Ixletec.Windows;

/// <summary>A microphone as offered in the settings. An empty <paramref name="Id"/> stands for
/// the system default.</summary>
public sealed record AudioInputDevice(string Id, string Name, bool IsDefault);

/// <summary>The output a call plays on, and whether that is headphones or speakers.</summary>
public sealed record OutputRoute(string Id, string Name, MicrophoneTimeline.Route Route);

/// <summary>The audio endpoints and sessions Windows knows of, read through the Core Audio
/// device enumerator.</summary>
public static class AudioDevices
{
    /// <summary>The instance ID of the device behind an endpoint, "{1}.BTHENUM\…" for Bluetooth.</summary>
    private static readonly PropertyKey DeviceInstance = new(new Guid("b3f8fa53-0004-438e-9003-51a46e139bfc"), 2);

    /// <summary>The microphones that are plugged in and enabled.</summary>
    public static List<AudioInputDevice> InputDevices()
    {
        using MMDeviceEnumerator enumerator = new();
        string? defaultId = enumerator.HasDefaultAudioEndpoint(DataFlow.Capture, Role.Communications)
            ? enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications).ID
            : null;
        return enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)
            .Select(d => new AudioInputDevice(d.ID, d.FriendlyName, d.ID == defaultId))
            .ToList();
    }

    /// <summary>The microphone to record from: the one asked for while it is plugged in,
    /// otherwise the default communications microphone.</summary>
    public static MMDevice CaptureDevice(string? preferredId)
    {
        using MMDeviceEnumerator enumerator = new();
        return enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active).FirstOrDefault(d => d.ID == preferredId)
            ?? enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
    }

    /// <summary>The default output, or null when there is none.</summary>
    public static OutputRoute? DefaultOutputRoute()
    {
        using MMDeviceEnumerator enumerator = new();
        if (!enumerator.HasDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)) return null;
        MMDevice device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        PropertyStore properties = device.Properties;
        int? formFactor = properties.Contains(PropertyKeys.PKEY_AudioEndpoint_FormFactor)
            ? Convert.ToInt32(properties[PropertyKeys.PKEY_AudioEndpoint_FormFactor].Value)
            : null;
        bool bluetooth = properties.Contains(DeviceInstance)
            && properties[DeviceInstance].Value is string instance
            && instance.Contains(".BTH", StringComparison.OrdinalIgnoreCase);
        string name = device.FriendlyName;
        return new OutputRoute(device.ID, name, MicrophoneTimeline.Classify(formFactor, name, bluetooth));
    }

    /// <summary>The processes with an audio session that is playing right now, on any output.</summary>
    public static HashSet<uint> ProcessesPlayingAudio()
    {
        HashSet<uint> playing = [];
        using MMDeviceEnumerator enumerator = new();
        // Disposing each device also drops the session notifications its manager registered.
        foreach (MMDevice device in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
        using (device)
        {
            SessionCollection sessions = device.AudioSessionManager.Sessions;
            for (int i = 0; i < sessions.Count; i++)
            {
                AudioSessionControl session = sessions[i];
                // Process 0 is the system sounds session, which belongs to no application.
                if (session.State == AudioSessionState.AudioSessionStateActive && session.GetProcessID != 0)
                    playing.Add(session.GetProcessID);
            }
        }
        return playing;
    }
}
