/*
 * Two enums with explicit numeric values: ModelJobGroup names broad kinds of model work and
 * ModelJob names each place a model is used.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ixletec.Core
{
    public enum ModelJobGroup
    {
        SpeechToText = 0x00,
        TextGeneration = 0x01,
        AudioAnalysis = 0x02,
    }
    /// <summary>
    /// Every place a model is used.
    /// </summary>
    public enum ModelJob
    {
        Dictation = 0x00,
        MeetingTranscription = 0x01,
        DictationCleanup = 0x02,
        MeetingSummary = 0x03,
        SpeakerSeparation = 0x04,
    }

}
