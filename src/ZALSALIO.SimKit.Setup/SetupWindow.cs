/*
 * A Windows Forms window that either installs Sim Kit from a payload embedded in this assembly or,
 * in update mode, moves through check, download and launch of a newer installer, one step per
 * click of a single action button. The constructor reads the installed desktop version, any legacy
 * SimHub transition and the saved integration choices, then picks window text and size from them.
 * Act runs each step: in install mode it calls Install, and in update mode the release and
 * download fields record how far the flow has reached. Install stages the payload and installs
 * either in-process under a component update lock or through an elevated worker for the legacy
 * SimHub case. It then updates integrations, applies configuration and launches the app. The busy
 * flag, set through SetBusy, blocks closing while work runs, and FailureMessage turns exceptions
 * into the text shown after a failed step.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ZALSALIO.SimKit.Setup {
  internal sealed class SetupWindow : Form {
    /// <summary>
    /// Set after a failed step or after a partial integration update; the error details button
    /// opens it through the shell and stays hidden while it is null.
    /// </summary>
    private string diagnosticPath;
    private readonly bool updateMode;
    /// <summary>
    /// True when a standalone desktop version is recorded under user data or a legacy SimHub
    /// transition is pending; it switches all wording to "update" and allows the recovery uninstall
    /// button after a failure.
    /// </summary>
    private readonly bool replacingInstallation;
    private readonly string userDataDirectory;
    private readonly Label status = new SetupLabel { AutoSize = false, Dock = DockStyle.Fill };
    private readonly Label statusHeading = new SetupLabel {
      AutoSize = false,
      Dock = DockStyle.Fill
    };
    private readonly TextBox location = new TextBox {
      Dock = DockStyle.Fill,
      BorderStyle = BorderStyle.FixedSingle
    };
    private readonly SetupButton action = new SetupButton { Primary = true };
    private readonly SetupButton browse = new SetupButton { Text = "Choose folder…" };
    private readonly SetupButton dismiss = new SetupButton { Text = "Close" };
    private readonly SetupButton errorDetails = new SetupButton {
      Text = "Open error details",
      Visible = false
    };
    private readonly SetupButton uninstall = new SetupButton {
      Name = "UninstallRecovery",
      Text = "Uninstall Sim Kit…",
      Visible = false
    };
    /// <summary>
    /// Starts at 12 pixels even while the uninstall button is hidden; Act resizes this same object
    /// to the button's height the first time recovery is offered.
    /// </summary>
    private readonly RowStyle recoveryRow = new RowStyle(SizeType.Absolute, 12);
    private readonly SetupProgress progress = new SetupProgress { Dock = DockStyle.Fill };
    private readonly CheckBox updateSimHub = new CheckBox {
      Name = "UpdateSimHubIntegration",
      Text = "SimHub connector",
      AutoSize = true
    };
    private readonly CheckBox updateObs = new CheckBox {
      Name = "UpdateObsIntegration",
      Text = "OBS plugin",
      AutoSize = true
    };
    private readonly CheckBox updateStreamDeck = new CheckBox {
      Name = "UpdateStreamDeckIntegration",
      Text = "Stream Deck plugin",
      AutoSize = true
    };
    /// <summary>
    /// Together with download this is the update-mode state: with no release the next Act checks,
    /// with a release but no download it downloads, and with both it verifies and launches.
    /// </summary>
    private UpdateRelease release;
    private string download;
    /// <summary>
    /// Read by FormClosing to cancel closes; success paths clear it just before calling Close,
    /// otherwise their own Close would be cancelled.
    /// </summary>
    private bool busy;
    private readonly IntegrationUpdatePreferences integrationPreferences;
    /// <summary>
    /// Set by any checkbox change after construction, so SaveIntegrationChoices only writes
    /// preferences the user actually edited.
    /// </summary>
    private bool integrationChoicesChanged;

    internal SetupWindow(
      string root,
      bool update,
      bool ready,
      bool startAutomatically = true,
      string localData = null
    ) {
      updateMode = update;
      // A null localData falls back to the current user's LocalApplicationData; every install,
      // preference and uninstall path below uses this value.
      userDataDirectory = localData ??
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
      var desktopVersion = StandaloneInstallEngine.InstalledDesktopVersion(
        userDataDirectory);
      var legacy = StandaloneInstallEngine.NeedsLegacyTransition(root, userDataDirectory);
      replacingInstallation = desktopVersion != null || legacy;
      integrationPreferences = IntegrationUpdatePreferences.Read(userDataDirectory);
      Text = update || replacingInstallation
        ? "Sim Kit · Update"
        : "Sim Kit · Setup";
      AutoScaleDimensions = new SizeF(96, 96);
      AutoScaleMode = AutoScaleMode.Dpi;
      // Height example: a legacy update gets 496 + 190 = 686, and a fresh non-legacy install gets
      // 384; the extra 190 makes room for the integration choices.
      ClientSize = new Size(640, (legacy ? 496 : 384) + (update || replacingInstallation ? 190 : 0));
      // Taken after ClientSize is set, so the minimum equals the full starting size, borders
      // included.
      MinimumSize = Size;
      StartPosition = FormStartPosition.CenterScreen;
      MaximizeBox = false;
      Font = new Font("Segoe UI", 10.0f);
      BackColor = SetupStyle.Background;
      ForeColor = SetupStyle.Text;
      using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("brand.ico")) {
        Icon = new Icon(stream);
      }
      var layout = new TableLayoutPanel {
        Name = "SetupLayout",
        Dock = DockStyle.Fill,
        Padding = new Padding(32),
        RowCount = 6,
        ColumnCount = 1
      };
      layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
      layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 64f));
      layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52f));
      layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
      layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
      // Keep the install/update action and version visible at the minimum
      // supported window height without dropping its separated status pane.
      layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
      layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
      var brand = new PictureBox {
        Size = new Size(184, 48), SizeMode = PictureBoxSizeMode.Zoom,
        TabStop = false, AccessibleName = "Sim Kit",
        Margin = Padding.Empty
      };
      using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("brand.png"))
      using (var source = Image.FromStream(stream)) {
        // Dispose PictureBox's clone without disposing assembly resources.
        brand.Image = new Bitmap(source);
      }
      layout.Controls.Add(brand, 0, 0);
      layout.Controls.Add(new SetupLabel {
        Text = update || replacingInstallation ? "Update Sim Kit" : "Install Sim Kit",
        Dock = DockStyle.Fill,
        Font = new Font(Font.FontFamily, 20.0f, FontStyle.Bold),
        Margin = Padding.Empty
      }, 0, 1);
      var folder = new TableLayoutPanel {
        Name = "LegacyFolder",
        Dock = DockStyle.Fill,
        AutoSize = true,
        ColumnCount = 2,
        RowCount = 2,
        Margin = new Padding(0, 0, 0, 16)
      };
      folder.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
      folder.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
      folder.RowStyles.Add(new RowStyle(SizeType.Absolute, 26f));
      folder.RowStyles.Add(new RowStyle(SizeType.AutoSize));
      var locationLabel = new SetupLabel {
        Text = "SimHub folder",
        Dock = DockStyle.Fill,
        Margin = Padding.Empty
      };
      folder.Controls.Add(locationLabel, 0, 0);
      folder.SetColumnSpan(locationLabel, 2);
      // The folder can only be edited when not in update mode; in update mode it is read-only and
      // the browse button is hidden below.
      location.Text = root; location.ReadOnly = update;
      location.BackColor = SetupStyle.Surface; location.ForeColor = SetupStyle.Text;
      location.Margin = new Padding(0, 9, 12, 0);
      location.AccessibleName = "SimHub installation folder";
      folder.Controls.Add(location, 0, 1);
      folder.Controls.Add(browse, 1, 1);
      // The SimHub folder row is shown only for a legacy transition, although its text is still
      // used as the root in every mode.
      folder.Visible = legacy;
      browse.Visible = !update;
      // The dialog opens at the current folder and replaces the text only when the user confirms
      // with OK.
      browse.Click += (_, __) => {
        using (var dialog = new FolderBrowserDialog()) {
          dialog.Description = "Select the SimHub installation folder";
          dialog.SelectedPath = location.Text;
          if (dialog.ShowDialog(this) == DialogResult.OK) location.Text = dialog.SelectedPath;
        }
      };
      layout.Controls.Add(folder, 0, 2);
      var surface = new SetupSurface {
        Dock = DockStyle.Fill, Padding = new Padding(18, 14, 18, 16),
        Margin = Padding.Empty
      };
      var progressPanel = new TableLayoutPanel {
        Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4,
        Margin = Padding.Empty
      };
      progressPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f));
      progressPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
      // The shared recoveryRow instance is added here so that a later change to its height resizes
      // this panel in place.
      progressPanel.RowStyles.Add(recoveryRow);
      progressPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 6f));
      statusHeading.Font = new Font(Font, FontStyle.Bold);
      statusHeading.Margin = status.Margin = Padding.Empty;
      status.ForeColor = SetupStyle.Muted;
      progressPanel.Controls.Add(statusHeading, 0, 0);
      progressPanel.Controls.Add(status, 0, 1);
      progressPanel.Controls.Add(uninstall, 0, 2);
      progress.Margin = Padding.Empty;
      progressPanel.Controls.Add(progress, 0, 3);
      surface.Controls.Add(progressPanel);
      layout.Controls.Add(surface, 0, 3);
      var integrationChoices = new FlowLayoutPanel {
        Name = "IntegrationUpdateChoices",
        Dock = DockStyle.Fill,
        AutoSize = true,
        FlowDirection = FlowDirection.TopDown,
        WrapContents = false,
        Margin = new Padding(0, 16, 0, 0),
        Visible = update || replacingInstallation
      };
      integrationChoices.Controls.Add(new SetupLabel {
        Text = "Update integrations with Sim Kit",
        AutoSize = true,
        Font = new Font(Font, FontStyle.Bold),
        Margin = new Padding(0, 0, 0, 6)
      });
      // Initial values are assigned before CheckedChanged is subscribed in the loop, so loading
      // the saved preferences does not count as a change.
      updateSimHub.Checked = integrationPreferences.SimHub;
      updateObs.Checked = integrationPreferences.Obs;
      updateStreamDeck.Checked = integrationPreferences.StreamDeck;
      foreach (var choice in new[] { updateSimHub, updateObs, updateStreamDeck }) {
        choice.ForeColor = SetupStyle.Text;
        choice.Margin = new Padding(0, 0, 0, 4);
        // Choices are editable only when the preferences could be read; SetBusy applies the same
        // rule when it re-enables them.
        choice.Enabled = integrationPreferences.Available;
        choice.CheckedChanged += (_, __) => { integrationChoicesChanged = true; };
        integrationChoices.Controls.Add(choice);
      }
      integrationChoices.Controls.Add(new SetupLabel {
        AutoSize = true,
        MaximumSize = new Size(550, 0),
        ForeColor = SetupStyle.Muted,
        Text = integrationPreferences.Available
          ? "Only installed integrations update after Sim Kit opens and is idle. SimHub and OBS may restart or need Windows approval. Confirm Stream Deck updates in Stream Deck."
          : "Integration choices are unavailable. Open Sim Kit's Software updates settings to save them again.",
        Margin = Padding.Empty
      });
      // Hands off to the registered uninstaller with "--uninstall" and closes this window; a null
      // process counts as a failure and shows the fallback text instead.
      uninstall.Click += (_, __) => {
        try {
          var uninstaller = new ProcessStartInfo(UninstallRegistration.Executable(userDataDirectory), "--uninstall") {
            UseShellExecute = false
          };
          using (var process = Process.Start(uninstaller)) {
            if (process == null) throw new IOException("The uninstaller process did not start.");
          }
          Close();
        } catch (Exception error) {
          Trace.TraceError("Setup uninstall handoff failed: " + error);
          SetStatus("Couldn't open uninstall", "Try uninstalling ZALSALIO Sim Kit from Windows Installed Apps.", SetupProgressMode.Idle, true);
        }
      };
      layout.Controls.Add(integrationChoices, 0, 4);
      // Update mode shows the recorded desktop version, or this installer's own version when none
      // is recorded.
      SetStatus(
        update
          ? "Check for updates"
          : replacingInstallation
            ? "Ready to update"
            : "Ready to install",
        update
          ? "Installed version: " + (desktopVersion ?? Program.Version)
          : legacy
            ? "Your dashboards and settings will be kept. SimHub will restart to finish the migration."
            : replacingInstallation
              ? "Your dashboards and settings will be kept. Sim Kit will restart."
              : "Setup enables borderless windowed mode for iRacing overlays and keeps a backup of the original settings. Sim Kit opens when installation finishes.",
        SetupProgressMode.Idle
      );
      var footer = new TableLayoutPanel {
        Name = "SetupFooter", Dock = DockStyle.Fill, AutoSize = true,
        ColumnCount = 2, RowCount = 1,
        Margin = new Padding(0, 16, 0, 0)
      };
      footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
      footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
      footer.Controls.Add(new SetupLabel {
        Text = "v" + Program.Version, Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleLeft,
        ForeColor = SetupStyle.Muted, Font = new Font(Font.FontFamily, 9.0f),
        Margin = Padding.Empty
      }, 0, 0);

      var actions = new FlowLayoutPanel {
        Dock = DockStyle.Fill,
        AutoSize = true,
        WrapContents = false,
        FlowDirection = FlowDirection.RightToLeft,
        Margin = Padding.Empty
      };
      // The button label follows the same three cases as the status heading, so the two always
      // agree before the first click.
      action.Text = update
        ? "Check for updates"
        : replacingInstallation
          ? "Update Sim Kit"
          : "Install Sim Kit";
      action.Font = new Font(Font, FontStyle.Bold);
      action.Margin = new Padding(8, 0, 0, 0);
      dismiss.Margin = Padding.Empty;
      actions.Controls.Add(action);
      actions.Controls.Add(dismiss);
      errorDetails.Margin = new Padding(0, 0, 8, 0);
      actions.Controls.Add(errorDetails);
      errorDetails.Click += (_, __) => {
        try {
          if (diagnosticPath != null) {
            Process.Start(new ProcessStartInfo(diagnosticPath) { UseShellExecute = true });
          }
        } catch (Exception error) {
          Trace.WriteLine(error);
          SetStatus("Couldn't open error details", "Open the Logs folder in your local Sim Kit app data folder.", SetupProgressMode.Idle, true);
        }
      };
      footer.Controls.Add(actions, 1, 0);
      layout.Controls.Add(footer, 0, 5);
      Controls.Add(layout);
      // Enter triggers the action button and Escape triggers Close.
      AcceptButton = action;
      CancelButton = dismiss;
      dismiss.Click += (_, __) => Close();
      action.Click += async (_, __) => await Act();
      // Blocks any close, including the title bar and Alt+F4, while a step is running.
      FormClosing += (_, e) => { if (busy) e.Cancel = true; };
      // In update mode with automatic start, the first update check runs as soon as the window
      // appears.
      Shown += async (_, __) => { if (startAutomatically && update) await Act(); };
      // Disposes the copied logo bitmap and the icon created in this constructor.
      FormClosed += (_, __) => { brand.Image.Dispose(); Icon.Dispose(); };
    }

    protected override void OnHandleCreated(EventArgs e) {
      base.OnHandleCreated(e);
      // The title bar styling needs a native handle, so it runs after the base class creates one
      // and again if the handle is recreated.
      SetupStyle.ApplyTitleBar(Handle);
    }

    /// <summary>
    /// The one place that sets heading, detail, heading colour and progress mode; the error flag
    /// only recolours the heading.
    /// </summary>
    private void SetStatus(
      string heading,
      string detail,
      SetupProgressMode mode = SetupProgressMode.Idle,
      bool error = false
    ) {
      statusHeading.Text = heading;
      statusHeading.ForeColor = error ? SetupStyle.Error : SetupStyle.Text;
      status.Text = detail;
      progress.SetProgress(mode);
    }

    /// <summary>
    /// Each call performs one step and returns. The working label is chosen from the state before
    /// the step; for example, a release with no download gives "Downloading…".
    /// </summary>
    private async Task Act() {
      var previousAction = action.Text;
      var workingAction = !updateMode
        ? replacingInstallation ? "Updating…" : "Installing…"
        : release == null ? "Checking…" : download == null ? "Downloading…" : "Opening update…";
      // Set before any await so further clicks and window closes are blocked while the step runs.
      SetBusy(true);
      errorDetails.Visible = false;
      action.Text = workingAction;
      try {
        if (!updateMode) {
          SaveIntegrationChoices();
          await Install();
          return;
        }
        if (release == null) {
          SetStatus("Checking for updates", "Looking for a newer version of Sim Kit.", SetupProgressMode.Working);
          release = await UpdateFeed.Check();
          // Installed version lookup: the desktop version under user data first, then the version
          // file in the SimHub folder, then this program's own version.
          var current = Path.Combine(
            location.Text, "ZALSALIO.SimKit.version");
          var installed = StandaloneInstallEngine.InstalledDesktopVersion(
            userDataDirectory)
            ?? (File.Exists(current) ? File.ReadAllText(current).Trim() : Program.Version);
          // An equal or older release counts as up to date, and release is cleared so the next
          // click checks again.
          if (UpdateFeed.ParseVersion(release.version) <=
              UpdateFeed.ParseVersion(installed)) {
            release = null;
            SetStatus("You're up to date", "Installed version: " + installed, SetupProgressMode.Idle);
            return;
          }
          SetStatus("Version " + release.version + " is available", "Installed version: " + installed, SetupProgressMode.Idle);
          action.Text = "Download update";
          return;
        }
        if (download == null) {
          // Each download goes into a new GUID-named folder under the current user's
          // LocalApplicationData, whatever localData was given.
          var folder = Path.Combine(
            Environment.GetFolderPath(
              Environment.SpecialFolder.LocalApplicationData
            ),
            "ZALSALIO Sim Kit", "Updates", Guid.NewGuid().ToString("N")
          );
          Directory.CreateDirectory(folder);
          var path = Path.Combine(folder, "ZALSALIO-Sim-Kit-Setup.exe");
          SetStatus("Downloading update", "Version " + release.version + " · 0% downloaded", SetupProgressMode.Download);
          await UpdateFeed.Download(release, path,
            count => {
              // Percent is count * 100 / size, clamped to 0..100; for example, 30,000,000 of
              // 60,000,000 bytes gives 50.
              var percent = (int)Math.Max(0L, Math.Min(
                100L, count * 100L / release.size));
              progress.SetProgress(
                SetupProgressMode.Download, percent);
              status.Text = "Version " + release.version + " · " + percent + "% downloaded";
            });
          download = path;
          SetStatus("Ready to update", "Version " + release.version + " has downloaded. Save your edits before restarting Sim Kit.", SetupProgressMode.Idle);
          action.Text = "Update and restart";
          return;
        }
        // Verification runs on every launch attempt; if it throws, release and download stay set,
        // so the next click verifies the same file again.
        UpdateFeed.VerifyFile(release, download);
        SaveIntegrationChoices();
        // The downloaded installer is started with "--ready" plus the root argument, and this
        // window then closes.
        var startInfo = new ProcessStartInfo(
          download,
          "--ready" + Program.RootArgument(location.Text)
        ) { UseShellExecute = true };
        Process.Start(startInfo);
        busy = false;
        Close();
      } catch (Exception error) {
        Trace.WriteLine(error);
        // Recovery is offered at most once: only when replacing an install, only if the registered
        // uninstaller exists, and only while the button is still hidden; the row and the window
        // each grow by the button's height plus its vertical margin.
        if (replacingInstallation && File.Exists(UninstallRegistration.Executable(userDataDirectory)) && !uninstall.Visible) {
          uninstall.Visible = true;
          recoveryRow.Height = uninstall.PreferredSize.Height + uninstall.Margin.Vertical;
          ClientSize = new Size(ClientSize.Width, ClientSize.Height +
            uninstall.PreferredSize.Height + uninstall.Margin.Vertical);
        }
        // A startup exception carries its own diagnostic file; any other error is written to a new
        // failure report, and the details button appears only when a path results.
        var startup = error as UpdateStartupException;
        diagnosticPath = startup?.DiagnosticPath
          ?? UpdateStartupDiagnostics.SaveSetupFailure(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            Program.Version,
            error
          );
        errorDetails.Visible = diagnosticPath != null;
        SetStatus(updateMode || replacingInstallation ? "Couldn't update Sim Kit" : "Couldn't install Sim Kit",
          FailureMessage(error), SetupProgressMode.Idle, true);
      } finally {
        // A successful Close may already have disposed the form, so controls are touched only
        // while it still exists.
        if (!IsDisposed) {
          // The label is restored only if the step left the working text; new labels such as
          // "Download update" are kept.
          if (action.Text == workingAction) action.Text = previousAction;
          SetBusy(false);
        }
      }
    }

    /// <summary>
    /// Integration checkboxes come back only if the preferences are available, matching the rule
    /// applied in the constructor.
    /// </summary>
    private void SetBusy(bool working) {
      busy = working;
      action.Enabled = dismiss.Enabled = browse.Enabled = location.Enabled =
        uninstall.Enabled = !working;
      updateStreamDeck.Enabled = updateObs.Enabled = updateSimHub.Enabled =
        !working && integrationPreferences.Available;
    }

    /// <summary>
    /// Called before an in-place install and before launching a downloaded installer; clearing the
    /// flag afterwards prevents rewrites on later attempts.
    /// </summary>
    private void SaveIntegrationChoices() {
      if (!integrationChoicesChanged) return;
      integrationPreferences.SimHub = updateSimHub.Checked;
      integrationPreferences.Obs = updateObs.Checked;
      integrationPreferences.StreamDeck = updateStreamDeck.Checked;
      integrationPreferences.Save(userDataDirectory);
      integrationChoicesChanged = false;
    }

    /// <summary>
    /// Checks run in order and the first match wins; unmatched errors get the generic retry text.
    /// </summary>
    private static string FailureMessage(Exception error) {
      var startup = error as UpdateStartupException;
      if (startup != null) return startup.Message;
      var preflight = error as UpdatePreflightException;
      if (preflight != null) {
        switch (preflight.Failure) {
          case UpdatePreflightFailure.UnreadableData: return
            "Couldn't read your dashboards or profiles. Your app and data were kept. " +
            "Open Sim Kit to check them, then try again.";
          case UpdatePreflightFailure.UnconfirmedBackup: return
            "Couldn't confirm a backup of your data. Your app and data were kept. Try again.";
          case UpdatePreflightFailure.Timeout: return
            "Checking your data took too long. Your app and data were kept. Try again.";
        }
      }
      var io = error as IOException;
      // These two HResults are the ones reported to the user as out of disk space.
      if (io != null && (
        io.HResult == unchecked((int)0x80070070) ||
        io.HResult == unchecked((int)0x80070027)
      )) {
        return "There isn't enough disk space. Free some space and try again.";
      }
      // A TaskCanceledException is treated as a connection problem, in the same way as an HTTP
      // failure.
      if (error is System.Net.Http.HttpRequestException ||
          error is TaskCanceledException) return
        "Couldn't reach the update service. Check your connection and try again.";
      if (error is UnauthorizedAccessException) return
        "Windows blocked file access. Check the folder permissions and try again.";
      var win32 = error as System.ComponentModel.Win32Exception;
      // This native error code is reported as a cancelled Windows approval, which is what a
      // declined elevation prompt at Process.Start raises.
      if (win32 != null && win32.NativeErrorCode == 0x4c7)
        return "Windows approval was cancelled. Try again and approve the prompt.";
      if (error is InvalidDataException) return
        "Couldn't read or verify the setup files. Download a new installer from installer-downloads.example.";
      // Short InvalidOperationException messages from this window are shown as written, such as
      // the downgrade refusal and the worker exit failure; longer ones fall through.
      if (error is InvalidOperationException && error.Message.Length <= 180)
        return error.Message;
      return
        "Try again. If setup still fails, download a new installer from installer-downloads.example.";
    }

    /// <summary>
    /// The payload is staged into a GUID-named folder and its version must equal Program.Version;
    /// the stage is deleted afterwards whatever the outcome. On success the window closes, and with
    /// warnings it stays open showing them.
    /// </summary>
    private async Task Install() {
      SetStatus(
        replacingInstallation ? "Preparing update" : "Preparing installation",
        replacingInstallation
          ? "Preparing the update files before restarting Sim Kit."
          : "Preparing the installation files.",
        SetupProgressMode.Working
      );
      var root = location.Text;
      var stage = Path.Combine(
        userDataDirectory, "ZALSALIO Sim Kit", "Updates",
        "stage-" + Guid.NewGuid().ToString("N"));
      var integrateSimHub = false;
      string desktopExecutable = null;
      IntegrationUpdateResult integrationResult = null;
      // Created on the UI thread, so reports made from the background install are marshalled back
      // before SetStatus touches controls.
      var integrationProgress = new Progress<string>(detail => SetStatus("Updating integrations", detail, SetupProgressMode.Working));
      // Stores its result in the captured local, which is checked after installation to decide
      // whether to show a partial-success message.
      Action<string, string> updateIntegrations = (executable, localData) => {
        integrationResult = InstallerIntegrationUpdates.Run(executable, localData, detail => ((IProgress<string>)integrationProgress).Report(detail), true);
      };
      try {
        await Task.Run(() => {
          using (var payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip")) {
            if (payload == null) throw new InvalidDataException("This installer has no release payload.");
            // Stage returns the payload's version; a mismatch is reported as unreadable setup
            // files.
            if (InstallEngine.Stage(payload, stage) != Program.Version) {
              throw new InvalidDataException("The payload version does not match the installer.");
            }
          }
        });
        var installed = StandaloneInstallEngine.InstalledDesktopVersion(userDataDirectory);
        if (installed != null) UninstallRegistration.Prepare(stage, userDataDirectory, installed);
        // Refuses to downgrade; the message is short enough for FailureMessage to show it
        // unchanged.
        if (installed != null && UpdateFeed.ParseVersion(installed) > UpdateFeed.ParseVersion(Program.Version))
          throw new InvalidOperationException("A newer version of Sim Kit is already installed.");
        // Evaluated again after staging rather than reusing the constructor's value, so the chosen
        // path reflects the current state on disk.
        integrateSimHub = StandaloneInstallEngine.NeedsLegacyTransition(root, userDataDirectory);
        if (!integrateSimHub) {
          SetStatus(
            (replacingInstallation ? "Updating to version " : "Installing version ") + Program.Version,
            "Your dashboards and settings are kept. Sim Kit will open when the installation finishes.",
            SetupProgressMode.Working);
          desktopExecutable = await Task.Run(() => {
            // The lock is held across stopping the desktop app, the preflight and the install, and
            // the using block releases it even when the install throws.
            using (StandaloneInstallEngine.AcquireComponentUpdateLock(userDataDirectory)) {
              StandaloneInstallEngine.StopDesktop(userDataDirectory, "http://127.0.0.1:38529");
              try {
                var preflight = UpdatePreflight.Run(stage, userDataDirectory, Program.Version);
                // Reinstalling the same version installs directly and then updates integrations
                // and removes inactive versions here; otherwise InstallFromStage receives the
                // integration callback.
                var executable = installed == Program.Version
                  ? StandaloneInstallEngine.InstallDesktop(stage, userDataDirectory, Program.Version)
                  : AutomaticInstall.InstallFromStage(stage, userDataDirectory, Program.Version, true, preflight, false, updateIntegrations);
                if (installed == Program.Version) {
                  updateIntegrations(executable, userDataDirectory);
                  StandaloneInstallEngine.CleanupInactiveDesktopVersions(userDataDirectory, Program.Version);
                }
                return executable;
              } catch { AutomaticInstall.RecoverAfterFailure(userDataDirectory, Program.Version); throw; }
            }
          });
        } else {
          // In the legacy path the elevated worker performs the install, so only the expected
          // executable path is set here; the file is checked after the worker finishes.
          desktopExecutable = Path.Combine(userDataDirectory, "Programs",
            "ZALSALIO Sim Kit", "Current", "ZALSALIO Sim Kit.exe");
        }
      } finally {
        // Cleanup errors are swallowed so a leftover stage folder never hides the install result.
        try {
          await Task.Run(() => {
            if (Directory.Exists(stage)) Directory.Delete(stage, true);
          });
        } catch (IOException) {
        } catch (UnauthorizedAccessException) {
        }
      }
      if (integrateSimHub) {
        try {
        SetStatus("Windows approval needed", "Approve the prompt to update your SimHub setup.",
          SetupProgressMode.Working);
          // Runs this executable elevated and hidden as a worker, passing the SimHub root and the
          // user data folder.
          var workerInfo = new ProcessStartInfo(
            Program.Executable,
            "--worker" + Program.RootArgument(root) + Program.LocalDataArgument(userDataDirectory)
          ) {
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden
          };
          var worker = Process.Start(workerInfo);
          SetStatus("Moving your data", "Installing Sim Kit and the SimHub connector…",
            SetupProgressMode.Working);
          using (worker) {
            // Waits off the UI thread; a non-zero exit code is turned into a short failure
            // message.
            await Task.Run(() => worker.WaitForExit());
            if (worker.ExitCode != 0) throw new InvalidOperationException("Installation did not complete. See the setup error for details. You can retry after resolving it.");
          }
        } catch {
          // SimHub is restarted before the failure propagates, including when the elevation prompt
          // is declined.
          if (integrateSimHub) RestartSimHub(root);
          throw;
        }
      }
      // For the legacy path, integrations update after the worker finishes, under the same
      // component lock.
      if (integrateSimHub) await Task.Run(() => {
        using (StandaloneInstallEngine.AcquireComponentUpdateLock(userDataDirectory)) {
          updateIntegrations(desktopExecutable, userDataDirectory);
        }
      });
      try {
        TelemetryConfiguration.EnableFullField();
      } catch (IOException) {
      } catch (UnauthorizedAccessException) {
        // A corrupt managed SimHub folder cannot abort the committed desktop
        // update. The next configuration attempt can retry it once SimHub is
        // not holding its shared configuration file locked.
      }
      string iracingWarning = null;
      // Borderless mode is set only on fresh installs; a false result or a file or permission
      // error becomes a warning shown at the end instead of a failure.
      if (!replacingInstallation) {
        try {
          if (!IracingOverlayConfiguration.EnableBorderless()) {
            iracingWarning =
              "iRacing was running, so its display settings could not change. Turn off Full Screen and Border in iRacing, then restart the simulator to use overlays.";
          }
        } catch (IOException error) {
          Trace.TraceWarning("iRacing overlay configuration failed: " + error);
          iracingWarning =
            "iRacing display settings could not be updated. Turn off Full Screen and Border in iRacing, then restart the simulator to use overlays.";
        } catch (UnauthorizedAccessException error) {
          Trace.TraceWarning("iRacing overlay configuration failed: " + error);
          iracingWarning =
            "iRacing display settings could not be updated. Turn off Full Screen and Border in iRacing, then restart the simulator to use overlays.";
        }
      }
      // A missing app after installation is a failure; SimHub is restarted first in the legacy
      // path.
      if (!File.Exists(desktopExecutable)) {
        if (integrateSimHub) RestartSimHub(root);
        throw new InvalidDataException("The standalone desktop app is missing after installation.");
      }
      // The uninstaller is registered before the app is launched.
      UninstallRegistration.Install(userDataDirectory, Program.Version);
      // The finally block restarts SimHub even if launching the desktop app throws.
      try {
        Process.Start(new ProcessStartInfo(desktopExecutable) {
          UseShellExecute = true,
          WorkingDirectory = Path.GetDirectoryName(desktopExecutable)
        });
      } finally {
        if (integrateSimHub) RestartSimHub(root);
      }
      // On a partial integration update the window stays open with its details button, and the
      // action is hidden so the install cannot be run again.
      if (integrationResult != null && !integrationResult.Completed) {
        diagnosticPath = integrationResult.DiagnosticPath;
        errorDetails.Visible = diagnosticPath != null;
        SetStatus(
          replacingInstallation ? "Sim Kit is updated" : "Sim Kit is installed",
          "Some integrations could not update. Open Integrations in Sim Kit to check their setup and retry." +
            (iracingWarning == null ? "" : " " + iracingWarning),
          SetupProgressMode.Idle
        );
        action.Visible = false;
        busy = false;
        return;
      }
      // An iRacing warning alone also keeps the window open so the user can read it.
      if (iracingWarning != null) {
        SetStatus("Sim Kit is installed", iracingWarning, SetupProgressMode.Idle);
        action.Visible = false;
        busy = false;
        return;
      }
      SetStatus(
        replacingInstallation ? "Sim Kit is updated" : "Sim Kit is installed",
        "Opening Sim Kit " + Program.Version + "…",
        SetupProgressMode.Idle
      );
      // Full success clears busy so FormClosing allows this Close.
      busy = false;
      Close();
    }

    /// <summary>
    /// If stopping SimHub throws, nothing is started; otherwise SimHubWPF.exe is launched from the
    /// root folder through the shell.
    /// </summary>
    private static void RestartSimHub(string root) {
      try {
        SimHubShutdown.EnsureStopped(root);
      } catch { return; }
      Process.Start(new ProcessStartInfo(Path.Combine(root, "SimHubWPF.exe")) {
        UseShellExecute = true, WorkingDirectory = root
      });
    }
  }
}
