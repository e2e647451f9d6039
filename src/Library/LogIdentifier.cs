namespace Valralio.Library
{
    /// <summary>
    /// Names the task in traces, one value per task.
    /// </summary>
    public enum LogIdentifier
    {
        AudioPlayerBackgroundTaskRunner,
        CameraUploadTaskRunner,
        LiveTileTaskRunner,
        VoiceCommandTaskRunner,
    }
}
