/*
 * Plays the notification sound for a request that asks for it: the settings' sound file when it
 * exists, else the system sound. The path is read on the calling (watch) thread; playing runs on
 * the background runner, and a failure there is logged.
 */
using System.IO;
using ClaudeWatch.Core.Abstractions;
using ClaudeWatch.Core.Notifications;
using ClaudeWatch.Core.Settings;

namespace ClaudeWatch.App.Notifications;

/// <summary>通知音を鳴らす通知先。</summary>
public sealed class SoundSink : INotificationSink
{
    private readonly AppSettings _settings;
    private readonly ISoundPlayer _player;
    private readonly IAppLogger _logger;
    private readonly Action<Action> _runInBackground;

    public SoundSink(AppSettings settings, ISoundPlayer player, IAppLogger logger, Action<Action> runInBackground)
    {
        _settings = settings;
        _player = player;
        _logger = logger;
        _runInBackground = runInBackground;
    }

    public void Notify(NotificationRequest request)
    {
        if (!request.WithSound) return;
        var path = _settings.SoundFilePath;
        _runInBackground(() =>
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path)) _player.PlayFile(path);
                else _player.PlaySystemSound();
            }
            catch (Exception ex)
            {
                _logger.Error($"通知音を鳴らせませんでした: {path ?? "既定の音"}", ex);
            }
        });
    }
}
