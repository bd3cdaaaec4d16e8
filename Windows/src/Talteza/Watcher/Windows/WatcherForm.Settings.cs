namespace Talteza.Watcher.Windows;

/// <summary>The settings half of the tray window.</summary>
sealed partial class WatcherForm
{
    /// <summary>Saves the four fields, then restarts watching with them.</summary>
    private void SaveSettings()
    {
        try
        {
            Connection.Address(_endpoint.Text);
        }
        catch (ArgumentException e)
        {
            // Nothing is saved while the address is unusable.
            _status.Text = e.Message;
            return;
        }
        _settings.ApiUrl = _endpoint.Text.Trim();
        _settings.Secret = _secret.Text.Trim();
        _settings.PlayerLabel = _label.Text.Trim();
        _settings.ReplayFolder = _folder.Text.Trim();
        // Set once: watching takes only the replays written after the first save.
        _settings.WatchSince ??= DateTimeOffset.UtcNow;
        JsonFiles.Save(Settings.Pathname, _settings);
        StartWatch();
        UpdateButtons();
    }
}
