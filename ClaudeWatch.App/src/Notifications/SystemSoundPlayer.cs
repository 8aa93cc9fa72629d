/*
 * Plays a .wav file with System.Media.SoundPlayer, or the system's notification sound; a new file
 * sound replaces the one still playing.
 */
using System.Media;

namespace ClaudeWatch.App.Notifications;

/// <summary>Windows の再生機能で鳴らす。</summary>
public sealed class SystemSoundPlayer : ISoundPlayer, IDisposable
{
    private readonly object _gate = new();
    private SoundPlayer? _player;

    public void PlayFile(string path)
    {
        lock (_gate)
        {
            _player?.Dispose();
            _player = new SoundPlayer(path);
            _player.Play();
        }
    }

    public void PlaySystemSound() => SystemSounds.Asterisk.Play();

    public void Dispose()
    {
        lock (_gate)
        {
            _player?.Dispose();
            _player = null;
        }
    }
}
