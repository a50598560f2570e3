/*
 * Runs the widget's self-update and starts its embedded painel. A check downloads the manifest,
 * validates version, hash and package URL, then downloads the package, moving the banner through
 * UpdateStatus. The user's confirmation records a request file and starts the updater task, with a
 * deadline after which a stuck install shows Error. The updating flag keeps a check, a download
 * and a launch from overlapping. The painel start loads the pack, its host type and runtime by
 * reflection before creating and starting it, and the remaining handlers serve painel requests and
 * settings resets.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
namespace FenveBex {
  sealed partial class Dashboard {
    /// <summary>
    /// Waiting and Installing block new checks, so the version and hash handed to the updater stay
    /// fixed.
    /// </summary>
    enum UpdateStatus { None, Current, Available, Downloading, Verifying, Ready, Waiting, Installing, Error }
    // The banner state; the published version, its SHA-256 and the version the user skipped; the
    // token source of the running download; the install deadline and the last check (UTC).
    // updating is set while a check, a download or a launch runs.
    UpdateStatus updateStatus;
    string updateVersion = "", updateHash = "", updateSkipped = "";
    CancellationTokenSource updateCancel;
    DateTime updateLaunchDeadline, lastUpdateCheck;
    bool updating;
    // The painel host type loaded from the pack, and the start in progress.
    Type painelType;
    bool painelStarting;
    async Task CheckUpdate(bool manual) {
      if (updating || disposed || test || updateStatus == UpdateStatus.Waiting ||
          updateStatus == UpdateStatus.Installing) return;
      updating = true;
      lastUpdateCheck = DateTime.UtcNow;
      // A manual check clears the skipped version so a skipped release is offered again, and shows
      // Downloading before the manifest arrives.
      if (manual) {
        updateSkipped = "";
        updateMeasurement = null;
        ShowUpdateStatus(UpdateStatus.Downloading);
      }
      try {
        try {
          object manifest = Program.Json.DeserializeObject(Encoding.UTF8.GetString(
              await Program.Download(Program.ManifestUrl, 16384, 5000)));
          string version = S(Get(manifest, "version"));
          Version parsed;
          // The version must be three plain numbers in canonical form: "1.2.3" passes, but
          // "1.02.3" fails because it parses to 1.2.3, which differs from the string.
          if (!Regex.IsMatch(version, "\\A[0-9]+\\.[0-9]+\\.[0-9]+\\z") ||
              !Version.TryParse(version, out parsed) ||
              version != parsed.ToString())
            throw new InvalidDataException();
          // A three-part manifest version has an undefined Revision, which compares lower than
          // zero, so 1.2.3 counts as not newer than an assembly version of 1.2.3.0.
          if (parsed <= Assembly.GetExecutingAssembly().GetName().Version) {
            updateVersion = "";
            ShowUpdateStatus(UpdateStatus.Current);
            return;
          }
          string hash = S(Get(manifest, "sha256"));
          // The package URL is derived from the manifest's own address and the version, and the
          // manifest's url must equal it exactly.
          string url = new Uri(new Uri(Program.ManifestUrl),
                               "releases/FenveBex.Widget-" + version + ".zip").AbsoluteUri;
          if (!Regex.IsMatch(hash, "\\A[0-9a-fA-F]{64}\\z") ||
              S(Get(manifest, "url")) != url)
            throw new InvalidDataException();
          // A package already downloaded for the same version and hash is kept rather than fetched
          // again.
          if (disposed || updateStatus == UpdateStatus.Ready &&
              version == updateVersion && hash == updateHash) return;
          // If the same release failed last time, automatic checks leave it alone and only a
          // manual check retries it.
          bool failedBefore = updateStatus == UpdateStatus.Error &&
                              version == updateVersion && hash == updateHash;
          updateVersion = version;
          updateHash = hash;
          // The version and hash are recorded before this return, so a skipped release stays known
          // while the banner keeps its current state.
          if (version == updateSkipped || failedBefore && !manual) return;
          updateMeasurement = null;
          ShowUpdateStatus(UpdateStatus.Downloading);
          Directory.CreateDirectory(Path.GetDirectoryName(UpdatePackage));
          using (CancellationTokenSource cancel = new CancellationTokenSource()) {
            // Exposed so UpdateAction can cancel the download, and cleared in the finally block
            // once it ends.
            updateCancel = cancel;
            Progress<AtualizacaoMedicao> progress = new Progress<AtualizacaoMedicao>(
                measurement => UpdateDownloadProgress(cancel, measurement));
            try {
              await AtualizacaoTransferencia.Baixar(url, UpdatePackage, hash, 2097152,
                                                    cancel.Token, progress, 20000);
            } finally { updateCancel = null; }
          }
          if (!disposed) ShowUpdateStatus(UpdateStatus.Ready);
        } catch (OperationCanceledException) {
          ShowUpdateStatus(UpdateStatus.Available);
        } catch {
          if (manual || updateVersion.Length > 0)
            ShowUpdateStatus(UpdateStatus.Error);
        }
      } finally {
        updating = false;
        if (!disposed) Invalidate();
      }
    }
    async Task AdvanceConfirmedUpdate() {
      // An install still pending past its deadline turns into Error, and the check below then
      // returns.
      if (updateStatus == UpdateStatus.Installing &&
          DateTime.UtcNow >= updateLaunchDeadline)
        ShowUpdateStatus(UpdateStatus.Error);
      if (updateStatus != UpdateStatus.Ready &&
          updateStatus != UpdateStatus.Waiting) return;
      // Waiting persists when interaction is not safe, so a later call can carry on from it.
      if (!UpdateInteractionSafe || disposed || updating) return;
      updating = true;
      try {
        try {
          ShowUpdateStatus(UpdateStatus.Installing);
          updateLaunchDeadline = DateTime.UtcNow.AddSeconds(90);
          // The request is written before the task starts because the updater reads it.
          WritePrivateJson("widget-request.json", new {
            version = updateVersion, sha256 = updateHash, package = UpdatePackage
          }, 4096);
          int exitCode = await LaunchUpdaterTask();
          // The launch record is written whatever the exit code, to show whether the start was
          // accepted.
          WritePrivateJson("widget-update-launch.json", new {
            version = Program.VersionString, target = updateVersion,
            accepted = exitCode == 0, exitCode = exitCode,
            momento_epoch = (long)Now
          }, 256);
          // On exit code 0 the banner stays Installing, and only the deadline check can turn it
          // into Error.
          if (exitCode != 0) ShowUpdateStatus(UpdateStatus.Error);
        } catch {
          ShowUpdateStatus(UpdateStatus.Error);
        }
      } finally { updating = false; }
    }
    /// <summary>
    /// The updater is the scheduled task "FenveBex Widget Update" that the installer registers
    /// beside the startup task; it reads widget-request.json. schtasks /Run only starts it, so the
    /// exit code tells whether the start was accepted. A start still pending after 15 s is killed
    /// and counts as refused (-1).
    /// </summary>
    Task<int> LaunchUpdaterTask() {
      return Task.Run(() => {
        // Runs schtasks from the System folder with no shell and no window.
        using (Process process = Process.Start(new ProcessStartInfo(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.System), "schtasks.exe"),
            "/Run /TN \"FenveBex Widget Update\"") { UseShellExecute = false, CreateNoWindow = true })) {
          if (process.WaitForExit(15000)) return process.ExitCode;
          try { process.Kill(); } catch { }
          return -1;
        }
      });
    }
    /// <summary>
    /// The file goes beside the settings and is replaced whole, so a reader never sees half of it.
    /// A value whose JSON is longer than maxBytes is refused and nothing is written.
    /// </summary>
    void WritePrivateJson(string fileName, object value, int maxBytes) {
      string json = Program.Json.Serialize(value);
      // The size check comes first, so a refused value creates no directory.
      if (Encoding.UTF8.GetByteCount(json) > maxBytes) throw new InvalidDataException("size");
      Directory.CreateDirectory(Path.GetDirectoryName(settingsPath));
      Program.WriteJsonAtomic(Path.Combine(Path.GetDirectoryName(settingsPath), fileName), json);
    }
    async void UpdateAction() {
      switch (updateStatus) {
        case UpdateStatus.Downloading:
          // A manual check still fetching its manifest has no token yet, so the press is ignored.
          if (updateCancel == null) return;
          // Marking the version skipped keeps automatic checks from downloading it again until a
          // manual check clears it.
          updateSkipped = updateVersion;
          updateCancel.Cancel();
          ShowUpdateStatus(UpdateStatus.Available);
          return;
        case UpdateStatus.Ready:
          // Waiting records the confirmation, so the install can proceed later if
          // AdvanceConfirmedUpdate cannot start it now.
          ShowUpdateStatus(UpdateStatus.Waiting);
          await AdvanceConfirmedUpdate();
          return;
        case UpdateStatus.Available:
        case UpdateStatus.Error:
          await CheckUpdate(true);
          return;
      }
    }
    async Task StartPainelWhenReady() {
      // painelRetry holds back a new attempt until its time has passed.
      if (test || painel != null || painelStarting || disposed || !Visible ||
          Iconic || DateTime.UtcNow < painelRetry) return;
      // While an update transaction is open the stage is set and logged once, and the start is put
      // off.
      if (UpdateTransactionOpen) {
        if (painelStage != "update") {
          painelStage = "update";
          PainelLog("painel: update-pending");
          Invalidate();
        }
        return;
      }
      painelStarting = true;
      bool startAttempted = false;
      try {
        painelStage = "pack";
        Invalidate();
        PainelLog("painel: pack-start");
        // Ensure runs off the UI thread, and false counts as a pack error.
        if (!await Task.Run(() => PainelPack.Ensure()))
          throw new InvalidDataException("pack");
        // The window may have been hidden or minimised during the await; painelStarting is reset
        // in the finally block so a later call can start again.
        if (disposed || !Visible || Iconic) return;
        PainelLog("painel: pack-verified");
        painelStage = "runtime";
        Invalidate();
        painelType = PainelPack.HostType();
        // From here on, any failure is reported as runtime-start.
        startAttempted = true;
        // The static RuntimeVersion method gets the loader, and null means the runtime is absent.
        object runtimeVersion = painelType
            .GetMethod("RuntimeVersion")
            .Invoke(null, new object[] { PainelPack.Loader });
        if (runtimeVersion == null) {
          PainelFailed("runtime-missing", true);
          return;
        }
        Directory.CreateDirectory(Path.Combine(PainelPack.Base,
                                               "painel-webview"));
        object created = Activator.CreateInstance(
            painelType, this, PainelPack.Web, PainelPack.Loader,
            Path.Combine(PainelPack.Base, "painel-webview"), "",
            new Action<string>(PainelMessage),
            new Action<string>(l => PainelLog(l)));
        // painel is set before Start, so the guard above refuses a second start while it runs.
        painel = created;
        BackColor = PainelBack;
        painelReady = false;
        painelStartedAt = DateTime.UtcNow;
        var start = (Task<bool>)painelType.GetMethod("Start")
                        .Invoke(created, null);
        if (!await start) {
          // The failure is reported only if painel still holds this instance, as it may have been
          // replaced during the await.
          if (painel == created) PainelFailed("runtime-start", true);
          return;
        }
        PainelArea();
        PainelShown();
      } catch {
        if (!disposed)
          PainelFailed(startAttempted ? "runtime-start" : "pack-error",
                       startAttempted);
      } finally { painelStarting = false; }
    }
    async void PainelRefreshSource(string req, string id) {
      Source s = sources.Find(x => x.Id == id);
      // An unknown source id is answered with a "format" error.
      if (s == null) { Result(req, false, "format", null); return; }
      await RefreshSource(s);
      Result(req, SourceCurrent(s), s.Error, null);
      PushPainel();
    }
    async void RefreshStartupAndPost() {
      // A null value is passed as the second argument here.
      await RefreshSettingsStartup(false, default(bool?));
      PostSettings();
    }
    async void CheckUpdateAndPost() {
      await CheckUpdate(true); PostUpdate();
    }
    async void SettingsResetSection(string section) {
      if (section == "appearance") {
        painelTheme = "dark"; BackColor = PainelBack;
        painelPrefs["density"] = "comfortable";
      } else if (section == "alerts") {
        desktopAlerts = false;
        // Every queue notice type and each legacy key is switched back on.
        foreach (string key in QueueNoticeTypes)
          painelPrefs[key] = true;
        string[] legacy = new string[] { "notify_offline", "notify_quota",
          "notify_brake", "notify_long" };
        for (int i = 0; i < legacy.Length; ++i) {
          string key = legacy[i];
          painelPrefs[key] = true;
        }
        painelPrefs["sound"] = painelPrefs["quiet"] = false;
        painelPrefs["quiet_start"] = "22:00";
        painelPrefs["quiet_end"] = "07:00";
      } else if (section == "telemetry") {
        settingsInterval = 5; ApplyRefreshInterval();
        painelPrefs["tv"] = false;
        // ToggleHouseEffects flips the setting, so it is called only while effects are reduced.
        if (reduceHouseEffects) ToggleHouseEffects();
      } else if (section == "general") {
        preferredLanguage = "";
        RebuildLocalizedTray(); SetTaskbar(true); SetPinned(false);
        // Startup is refreshed only when its state is known.
        if (settingsStartup.HasValue)
          await RefreshSettingsStartup(true, true);
      } else return;
      SaveSettings(); PostSettings();
    }
  }
}
