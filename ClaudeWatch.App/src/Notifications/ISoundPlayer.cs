/*
 * The sound output the sound sink plays through: a .wav file or the system's notification sound.
 */
namespace ClaudeWatch.App.Notifications;

/// <summary>通知音の再生。</summary>
public interface ISoundPlayer
{
    void PlayFile(string path);

    void PlaySystemSound();
}
