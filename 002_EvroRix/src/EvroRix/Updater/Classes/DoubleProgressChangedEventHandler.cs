/*
 * Delegate signature that UpdateDownloader and UpdateInstaller use to report fractional progress.
 */
namespace EvroRix.Updater.Classes
{
    public delegate void DoubleProgressChangedEventHandler(object sender, DoubleProgressEventArgs e);
}
