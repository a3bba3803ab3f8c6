/*
 * Shared flow for service-mode updates. A trigger passes the subclass gate and starts a download
 * into the temp folder, and the download-completed event then verifies the file's certificate,
 * runs the installer with the subclass's switches and checks its exit code. Each failure path
 * calls OnUpdateError and a full success calls OnUpdateSuccessfullyFinished, which is how
 * subclasses reopen or keep closed their gate.
 */
using System;
using System.IO;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Debug;
using Windows.Shared.Updater;

namespace Stratus.WindowsClient.Updater
{
    public abstract class WindowsServiceVersionUpdateLogic : IVersionUpdateLogic
    {
        readonly string _installerArgs;
        readonly FileDownloader _fileDownloader;
        string _filePath;
        string _downloadUrl;

        protected WindowsServiceVersionUpdateLogic(string installerArgs)
        {
            _installerArgs = installerArgs;
            _fileDownloader = new FileDownloader(Path.GetTempPath());
            // Installation is driven from these events, not by the caller of TriggerVersionUpdate.
            _fileDownloader.OnDownloadCompleted += OnDownloadComplete;
            _fileDownloader.OnDownloadErrored += OnDownloadError;
        }

        void OnDownloadComplete(string filePath)
        {
            _filePath = filePath;
            StartUpdating(filePath);
        }

        void OnDownloadError(Exception exception) {
            Log.Error($"Client update download error: ${_downloadUrl} , ${exception.Message}");
            Log.Debug(exception.ToString());
            OnUpdateError();
        }

        /// <summary>
        /// Returning true only means the download was started; the install outcome arrives later
        /// through the hooks.
        /// </summary>
        public bool TriggerVersionUpdate(string url)
        {
            if (!CanTriggerUpdate()) {
                Log.Warn("Could not trigger update");
                return false;
            }

            _fileDownloader.Download(url);
            _downloadUrl = url;
            return true;
        }

        protected abstract bool CanTriggerUpdate();

        public bool HasPendingVersionUpdate()
        {
            // Always false, because installation begins as soon as the download completes instead
            // of waiting for a later StartUpdating call.
            return false;
        }

        public bool StartUpdating()
        {
            // Reruns installation on the last downloaded file; before any download the path is
            // null, and the empty-path branch reports an error.
            return StartUpdating(_filePath);
        }

        private bool StartUpdating(string filePath)
        {
            if (string.IsNullOrEmpty(filePath)) {
                Log.Error("Update failed, filepath is missing");
                OnUpdateError();
                return false;
            }

            if (!Verification.VerifyCert(filePath)) {
                Log.Error("Could not verify certificate to run auto-update");
                OnUpdateError();
                return false;
            }

            Log.Info($"Run headless installer");
            if (!InstallerUtils.RunInstaller(filePath, out var exitCode, _installerArgs)) {
                OnUpdateError();
                return false;
            }

            if (!InstallerUtils.VerifyExitCode(exitCode)) {
                Log.Error($"Installer failed with exit code: {exitCode}");
                OnUpdateError();
                return false;
            }

            OnUpdateSuccessfullyFinished();
            return true;
        }

        protected abstract void OnUpdateError();

        protected abstract void OnUpdateSuccessfullyFinished();
    }
}
