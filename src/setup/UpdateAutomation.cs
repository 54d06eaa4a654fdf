/*
 * Runs an update from the payload embedded in this installer and recovers when it fails. Run takes
 * a session mutex and the component update lock, checks this installer file against the expected
 * size and SHA-256, and waits for the calling app to exit. It then stages the payload and passes
 * it to InstallFromStage, which installs, health-checks the new app, rolls back on failure and
 * starts it. RecoverAfterFailure writes automatic-failed-version.txt, which Run deletes after a
 * success. The other classes record the last automatic update, set dashboard firewall rules, and
 * check or delete install folders without following reparse points.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using ZALSALIO.SimKit.Launcher;
using Microsoft.Win32;

namespace ZALSALIO.SimKit.Setup {
  internal static class AutomaticInstall {
    internal static int Run(string localData, int parentPid, string version,
        long expectedSize, string expectedSha256, string componentLockNonce=null) {
      if(string.IsNullOrWhiteSpace(localData)
          || parentPid<=0
          || expectedSize<=0
          || !Regex.IsMatch(expectedSha256 ?? "", @"\A[a-fA-F0-9]{64}\z")) {
        throw new InvalidDataException("Automatic update arguments are invalid.");
      }
      bool componentScope=componentLockNonce!=null;
      // WaitOne(0) does not wait, so a second setup in the same session fails at once instead of
      // queueing; the mutex is released in the outer finally after all other work.
      using(var single=new Mutex(false, @"Local\ZALSALIO.SimKit.Setup.UI")) {
        if(!single.WaitOne(0)) {
          throw new InvalidOperationException("Another ZALSALIO setup is running.");
        }
        try {
          using(var serial=StandaloneInstallEngine.AcquireComponentUpdateLock(localData)) {
            UpdateFeed.VerifyFile(new UpdateRelease{size=expectedSize, sha256=expectedSha256},
              typeof(AutomaticInstall).Assembly.Location);
            // The nonce is checked as 64 lowercase hex characters before it goes into the marker's
            // file name, so it cannot add separators or change the folder.
            if(componentScope) {
              // The marker ties the reopen to the component lock.
              if(!Regex.IsMatch(componentLockNonce, @"\A[a-f0-9]{64}\z")) {
                throw new InvalidDataException("This update could not be prepared.");
              }
              var marker=Path.Combine(localData, "ZALSALIO Sim Kit", "Updates",
                "installer-lock-" + componentLockNonce + ".json");
              Directory.CreateDirectory(Path.GetDirectoryName(marker));
              File.WriteAllText(marker, version);
            }
            try {
              // A component update allows 90 seconds for the parent to close, otherwise 30;
              // GetProcessById throws ArgumentException when no such process exists, which counts
              // as already exited.
              using(var parent=Process.GetProcessById(parentPid)) {
                if(!parent.WaitForExit(componentScope ? 90000 : 30000)) {
                  throw new InvalidOperationException("ZALSALIO Sim Kit did not close for its update.");
                }
              }
            } catch(ArgumentException) {
              // Parent already exited.
            }
            StandaloneInstallEngine.EnsureDesktopStopped(localData);
            string stage=Path.Combine(localData, "ZALSALIO Sim Kit", "Updates",
              "auto-stage-" + Guid.NewGuid().ToString("N"));
            try {
              using(var payload=Assembly.GetExecutingAssembly()
                  .GetManifestResourceStream("payload.zip")) {
                if(payload==null) {
                  throw new InvalidDataException("This installer has no release payload.");
                }
                // Stage returns the version found in the payload, which must equal the requested
                // version; the uniquely named stage folder is deleted in the finally either way.
                if(InstallEngine.Stage(payload, stage)!=version) {
                  throw new InvalidDataException("The update payload version is invalid.");
                }
              }
              string activeVersion=StandaloneInstallEngine.InstalledDesktopVersion(localData);
              if(activeVersion!=null) {
                UninstallRegistration.Prepare(stage, localData, activeVersion, null);
              }
              // The preflight result becomes the data backup that InstallFromStage restores if it
              // has to roll back.
              string preflight=UpdatePreflight.Run(stage, localData, version);
              InstallFromStage(stage, localData, version, true, preflight, true, null);
              string marker=Path.Combine(localData, "ZALSALIO Sim Kit", "Updates",
                "automatic-failed-version.txt");
              if(File.Exists(marker)) {
                File.Delete(marker);
              }
              return 0;
            } finally {
              if(Directory.Exists(stage)) {
                Directory.Delete(stage, true);
              }
            }
          }
        } finally {
          single.ReleaseMutex();
        }
      }
    }

    /// <summary>
    /// Returns the active executable's path. An install at or below the installed version, as
    /// ranked by ParseVersion, throws before InstallDesktop changes anything. With launch set, the
    /// new app must pass a health run before it is started for use, and a failure there rolls back.
    /// </summary>
    internal static string InstallFromStage(string stage, string localData, string version,
        bool launch, string backup=null, bool automatic=false,
        Action<string,string> updateIntegrations=null) {
      // A running updater may have passed its wait before the button press.
      StandaloneInstallEngine.EnsureDesktopStopped(localData);
      var previousVersion=StandaloneInstallEngine.InstalledDesktopVersion(localData);
      if(previousVersion!=null
          && UpdateFeed.ParseVersion(previousVersion)>=UpdateFeed.ParseVersion(version)) {
        throw new InvalidOperationException(
          "This update is already installed or older than the active version.");
      }
      var active=StandaloneInstallEngine.InstallDesktop(stage, localData, version);
      // Diagnostics exist only with launch set; with launch false the try does nothing, so the
      // catch only handles health-run failures.
      var diagnostics=launch ? new UpdateStartupDiagnostics(localData, version,
        previousVersion, active) : null;
      try {
        if(launch) {
          // A fresh readiness file name for each run means a file left by an earlier run cannot
          // pass as confirmation. The app is expected to write its version there and then exit
          // with code 0 within 15 seconds.
          string ready=Path.Combine(localData, "ZALSALIO Sim Kit", "Updates",
            "ready-"+version+"-"+Guid.NewGuid().ToString("N")+".txt");
          Directory.CreateDirectory(Path.GetDirectoryName(ready));
          var check=new ProcessStartInfo(active, "--zalsalio-install-health") {
            UseShellExecute=false, WorkingDirectory=Path.GetDirectoryName(active)
          };
          check.EnvironmentVariables["ZALSALIO_UPDATE_READINESS_PATH"]=ready;
          if(diagnostics.Path!=null) {
            check.EnvironmentVariables["ZALSALIO_UPDATE_DIAGNOSTICS_PATH"]=diagnostics.Path;
          }
          using(var child=Process.Start(check)) {
            if(child==null) {
              throw diagnostics.Fail(UpdateStartupFailure.StartFailed);
            }
            diagnostics.Write("Started process "+child.Id.ToString());
            var deadline=DateTime.UtcNow.AddSeconds(60);
            string confirmed=null;
            // Polls every 250 ms for up to 60 seconds. The file is checked before HasExited, so a
            // file written just before exit is still read. A read failing with either error code
            // the filter accepts is retried, and any other IO error goes to the outer catch.
            while(DateTime.UtcNow<deadline) {
              if(File.Exists(ready)) {
                try {
                  confirmed=File.ReadAllText(ready).Trim();
                  break;
                } catch(IOException sharing) when((sharing.HResult & 0xFFFF)==32
                    || (sharing.HResult & 0xFFFF)==33) {
                  // The app may still be writing its readiness file.
                  Thread.Sleep(250);
                  continue;
                }
              }
              if(child.HasExited) {
                break;
              }
              Thread.Sleep(250);
            }
            // An exit without confirmation logs the exit code, while a timeout kills the app and
            // waits up to 5 seconds.
            if(confirmed==null) {
              if(child.HasExited) {
                diagnostics.Write("App exited before confirming readiness; exit code="
                  +child.ExitCode.ToString()+"; hex=0x"+child.ExitCode.ToString("X8"));
                throw diagnostics.Fail(UpdateStartupFailure.Exited);
              }
              diagnostics.Write("No readiness confirmation within 60 seconds; stopping process "
                +child.Id.ToString());
              child.Kill();
              child.WaitForExit(5000);
              throw diagnostics.Fail(UpdateStartupFailure.Timeout);
            }
            if(confirmed!=version) {
              if(!child.HasExited) {
                child.Kill();
                child.WaitForExit(5000);
              }
              throw diagnostics.Fail(UpdateStartupFailure.WrongVersion);
            }
            diagnostics.Write("App confirmed version "+version+" is ready.");
            if(!child.WaitForExit(15000) || child.ExitCode!=0) {
              throw diagnostics.Fail(UpdateStartupFailure.Exited);
            }
          }
          // The health-run app is stopped through its local endpoint and checked stopped, so the
          // instance started below for the user is a new one.
          StandaloneInstallEngine.StopDesktop(localData, "http://127.0.0.1:38529");
          StandaloneInstallEngine.EnsureDesktopStopped(localData);
          File.Delete(ready);
        }
      } catch(Exception ex) {
        // Failures already raised by diagnostics keep their kind; anything else becomes
        // StartFailed.
        var failure=ex as UpdateStartupException
          ??diagnostics?.Fail(UpdateStartupFailure.StartFailed, ex);
        try {
          StandaloneInstallEngine.StopDesktop(localData, "http://127.0.0.1:38529");
          // Rollback runs only when there is a previous version and the new executable is no
          // longer running. It reactivates the previous version and restores the component
          // selection, plus the data backup if preflight made one. A first install has nothing to
          // undo.
          if(previousVersion!=null && !DesktopVersionRunning(active)) {
            StandaloneInstallEngine.ActivateDesktopVersion(localData, previousVersion, null);
            StandaloneInstallEngine.RestoreComponentSelection(localData, version);
            if(backup!=null) {
              UpdatePreflight.Restore(localData, version, backup);
            }
            diagnostics?.Write("Restored previous version "+previousVersion
              +"; data backup restored="+(backup!=null).ToString());
          }
        } catch(Exception rollback) {
          // If rollback throws, both errors go into a RecoveryFailed failure; the bare throw
          // inside this catch rethrows the rollback error, and the one after it rethrows the
          // original.
          if(diagnostics!=null) {
            throw diagnostics.Fail(UpdateStartupFailure.RecoveryFailed,
              new AggregateException(ex, rollback));
          }
          throw;
        }
        if(failure!=null) {
          throw failure;
        }
        throw;
      }
      if(launch) {
        // Integration updates run only on an upgrade, through the caller's delegate when one is
        // given.
        if(previousVersion!=null) {
          if(updateIntegrations!=null) {
            updateIntegrations(active, localData);
          } else {
            InstallerIntegrationUpdates.Run(active, localData);
          }
        }
        var display=new ProcessStartInfo(active) {
          UseShellExecute=false,
          WorkingDirectory=Path.GetDirectoryName(active)
        };
        using(var process=Process.Start(display)) {
          if(process==null && diagnostics!=null) {
            throw diagnostics.Fail(UpdateStartupFailure.StartFailed);
          }
        }
      }
      // Inactive versions are removed only after the new one has started, keeping the previous
      // version available until then.
      if(launch) {
        StandaloneInstallEngine.CleanupInactiveDesktopVersions(localData, version);
      }
      // Record automatic success only after the new version has started.
      if(launch && automatic) {
        AutomaticUpdateHistory.Save(localData, version);
      }
      return active;
    }

    /// <summary>
    /// Records the failed version, then restarts whichever version is installed. Every error is
    /// swallowed so the caller's own exception stays the one reported, and a failed marker write
    /// does not stop the restart.
    /// </summary>
    internal static void RecoverAfterFailure(string localData, string version,
        Action<string> launch=null) {
      if(string.IsNullOrWhiteSpace(localData)) {
        return;
      }
      string failureMarkerDirectory=Path.Combine(localData, "ZALSALIO Sim Kit", "Updates");
      try {
      Directory.CreateDirectory(failureMarkerDirectory);
      File.WriteAllText(Path.Combine(failureMarkerDirectory,
        "automatic-failed-version.txt"),
        version+Environment.NewLine);
      } catch(IOException) {
        // The original update error is more useful than a marker file error.
      } catch(UnauthorizedAccessException) {
      }
      var programs=Path.Combine(localData, "Programs", "ZALSALIO Sim Kit");
      try {
        // Verify no Desktop binary remains running before relaunching.
        StandaloneInstallEngine.EnsureDesktopStopped(localData);
        if(StandaloneInstallEngine.InstalledDesktopVersion(localData)==null) {
          return;
        }
        // Resolve throws on an unreadable active version, a missing executable or a stale Current
        // link, which skips the restart.
        string expected=LaunchTarget.Resolve(programs);
        if(launch!=null) {
          launch(expected);
        } else {
          // Without a delegate, the file must begin with the MZ bytes of a Windows executable,
          // otherwise nothing is started.
          using(var executable=File.OpenRead(expected)) {
            if(executable.ReadByte()!='M' || executable.ReadByte()!='Z') {
              return;
            }
          }
          Process.Start(new ProcessStartInfo(expected) {
            UseShellExecute=false,
            WorkingDirectory=Path.GetDirectoryName(expected)
          })?.Dispose();
        }
      } catch {
        // The installer's original error is more useful than a recovery error.
      }
    }

    /// <summary>
    /// An InvalidOperationException from EnsureApplicationStopped is read as still running, and a
    /// normal return as stopped.
    /// </summary>
    static bool DesktopVersionRunning(string executable) {
      try {
        OverlayHostShutdown.EnsureApplicationStopped(executable);
        return false;
      } catch(InvalidOperationException) {
        return true;
      }
    }
  }

  internal static class AutomaticUpdateHistory {
    /// <summary>
    /// Writes to a uniquely named temp file, then swaps it in with File.Replace, or File.Move for
    /// the first record. IO and access errors are traced, not thrown, and a leftover temp file is
    /// deleted in the finally. completedAt uses the round-trip format, an ISO 8601 UTC time.
    /// </summary>
    internal static void Save(string localData, string version) {
      string path=null;
      try {
      var directory=Path.Combine(localData, "ZALSALIO Sim Kit", "Updates");
      Directory.CreateDirectory(directory);
      var final=Path.Combine(directory, "last-automatic-update.json");
      path=final+"."+Guid.NewGuid().ToString("N")+".tmp";
      var values=new Dictionary<string,object>{
        {"schemaVersion", 1}, {"id", Guid.NewGuid().ToString("N")},
        {"kind", "app"}, {"version", version}, {"appVersion", version},
        {"completedAt", DateTime.UtcNow.ToString("o")}
      };
      // A single atomic replace avoids a visible missing-file window. The
      // initial create path (File.Move) intentionally does not overwrite.
      File.WriteAllText(path, new JavaScriptSerializer().Serialize(values));
      if(File.Exists(final)) {
        File.Replace(path, final, null);
      } else {
        File.Move(path, final);
      }
      } catch(IOException ex) {
        Trace.WriteLine(ex);
      } catch(UnauthorizedAccessException ex) {
        Trace.WriteLine(ex);
      } finally {
        try {
          if(path!=null && File.Exists(path)) {
            File.Delete(path);
          }
        } catch(IOException cleanup) {
          Trace.WriteLine(cleanup);
        } catch(UnauthorizedAccessException cleanup) {
          Trace.WriteLine(cleanup);
        }
      }
    }
  }

  internal static class ComponentLanPolicy {
    // Allow dashboards on private networks and block them on public ones.
    internal static void Configure() {
      // Each named rule is removed before it is recreated, so reruns leave one of each. Both rules
      // cover inbound TCP to local port 38530: allowed from the local subnet on private profiles,
      // blocked on public ones.
      string privateCommand="$ErrorActionPreference='Stop'; $name='ZALSALIO-Sim-Kit-Private-LAN'; $existing=Get-NetFirewallRule -Name $name -ErrorAction SilentlyContinue; if ($existing) { Remove-NetFirewallRule -Name $name }; "
        +"New-NetFirewallRule -Name $name -DisplayName 'Sim Kit local network dashboards' -Direction Inbound -Action Allow -Enabled True -Profile Private -Protocol TCP -LocalPort 38530 -RemoteAddress LocalSubnet -Program Any | Out-Null";
      string publicCommand="; $publicName='ZALSALIO-Sim-Kit-Public-LAN-Block'; $public=Get-NetFirewallRule -Name $publicName -ErrorAction SilentlyContinue; if ($public) { Remove-NetFirewallRule -Name $publicName }; "
        +"New-NetFirewallRule -Name $publicName -DisplayName 'Sim Kit block public network dashboards' -Direction Inbound -Action Block -Enabled True -Profile Public -Protocol TCP -LocalPort 38530 -RemoteAddress Any -Program Any | Out-Null";
      string script=privateCommand+publicCommand;
      // -EncodedCommand takes base64 of UTF-16LE text, hence Encoding.Unicode, and it spares the
      // script's quotes and semicolons any command-line escaping.
      var info=new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(
          Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe"),
        "-NoProfile -NonInteractive -EncodedCommand "
        +Convert.ToBase64String(Encoding.Unicode.GetBytes(script))) {
        UseShellExecute=false, CreateNoWindow=true,
        WindowStyle=ProcessWindowStyle.Hidden
      };
      // A firewall-management failure must not report a false 'Ready' state.
      using(var process=Process.Start(info)) {
        // ExitCode is read only once WaitForExit has returned true, and with ErrorActionPreference
        // set to Stop a failing cmdlet ends the script with a nonzero code. A process still
        // running after 10 seconds is killed.
        if(process==null || !process.WaitForExit(10000) || process.ExitCode!=0) {
          if(process!=null && !process.HasExited) {
            process.Kill();
          }
          throw new InvalidOperationException(
            "Windows could not enable local-network dashboards. Run the network setup command as an administrator.");
        }
      }
    }
  }

  internal static class InstallationFiles {
    internal static string Programs(string localData) {
      return Path.Combine(Path.GetFullPath(localData), "Programs", "ZALSALIO Sim Kit");
    }

    // A partial install may leave an empty slot behind; only an empty,
    // non-redirected folder is removed.
    internal static void RecoverEmptyCurrentDirectory(string localData) {
      // The programs path is checked for redirection first, and a Current that is a link or holds
      // any entry is left in place.
      var programs=Programs(localData);
      VerifyDirectoryPath(programs, localData);
      var current=Path.Combine(programs, "Current");
      if(Directory.Exists(current)
          && (File.GetAttributes(current) & FileAttributes.ReparsePoint)==0
          && Directory.GetFileSystemEntries(current).Length==0) {
        Directory.Delete(current, false);
      }
    }

    // Resolve each existing segment below localappdata. This intentionally
    // accepts a redirected LOCALAPPDATA root, but rejects any redirected
    // segment that we would later create or delete under it.
    internal static void VerifyDirectoryPath(string path, string root) {
      string rootFull=Path.GetFullPath(root)
        .TrimEnd(Path.DirectorySeparatorChar);
      string final=Path.GetFullPath(path)
        .TrimEnd(Path.DirectorySeparatorChar);
      // The added separator keeps a sibling such as C:\L2 from passing as inside C:\L.
      if(!string.Equals(final, rootFull, StringComparison.OrdinalIgnoreCase)
          && !final.StartsWith(rootFull+Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase)) {
        throw new InvalidDataException("The Sim Kit installation folder could not be verified. Reinstall Sim Kit and try again.");
      }
      // For root C:\L and path C:\L\Programs\Z, this checks C:\L\Programs\Z, C:\L\Programs and
      // C:\L itself, then stops. Missing segments pass so folders can be created later, and
      // nothing above the root is checked.
      for(string segment=final; segment.Length>=rootFull.Length;
          segment=Path.GetDirectoryName(segment)) {
        if((Directory.Exists(LongPath(segment)) || File.Exists(LongPath(segment)))
            && (File.GetAttributes(LongPath(segment))
              & FileAttributes.ReparsePoint)!=0) {
          throw new InvalidDataException("The Sim Kit installation folder is redirected. Choose a folder on this computer and try again.");
        }
        if(string.Equals(segment, rootFull, StringComparison.OrdinalIgnoreCase)) {
          break;
        }
      }
    }

    // Reject any redirected file or folder in an existing tree.
    internal static void VerifyTree(string directory) {
      // Each folder is checked before it is listed, so the recursion never enters a redirected
      // subfolder.
      if((File.GetAttributes(LongPath(directory)) & FileAttributes.ReparsePoint)!=0) {
        throw new InvalidDataException("The Sim Kit installation contains a redirected file. Reinstall Sim Kit and try again.");
      }
      foreach(var file in Directory.GetFiles(LongPath(directory))) {
        if((File.GetAttributes(file) & FileAttributes.ReparsePoint)!=0) {
          throw new InvalidDataException("The Sim Kit installation contains a redirected file. Reinstall Sim Kit and try again.");
        }
      }
      foreach(var child in Directory.GetDirectories(LongPath(directory))) {
        VerifyTree(child);
      }
    }

    internal static void DeleteTree(string path, string container) {
      string containerFull=Path.GetFullPath(container)
        .TrimEnd(Path.DirectorySeparatorChar);
      string targetFull=Path.GetFullPath(path);
      // The target must lie strictly below the container, and only the container's own path is
      // checked for links, with itself as root.
      if(!targetFull.StartsWith(containerFull+Path.DirectorySeparatorChar,
          StringComparison.OrdinalIgnoreCase)) {
        throw new InvalidDataException("The Sim Kit cleanup folder could not be verified.");
      }
      VerifyDirectoryPath(containerFull, containerFull);
      DeleteEntry(LongPath(targetFull));
    }

    // Delete entries without following a target reparse point. The final
    // removal of a mount link is still non-recursive on Windows.
    static void DeleteEntry(string path) {
      // A file, link or not, goes with File.Delete. A directory link is removed without being
      // listed, leaving its target untouched, and a plain folder is emptied depth first, then
      // removed.
      var attributes=File.GetAttributes(path);
      if((attributes & FileAttributes.Directory)==0) {
        File.Delete(path);
        return;
      }
      if((attributes & FileAttributes.ReparsePoint)==0) {
        foreach(var file in Directory.GetFiles(path)) {
          File.Delete(file);
        }
        foreach(var subdirectory in Directory.GetDirectories(path)) {
          DeleteEntry(subdirectory);
        }
      }
      Directory.Delete(path, false);
    }

    // Convert a path to its extended-length form.
    internal static string LongPath(string path) {
      // C:\x becomes \\?\C:\x and \\server\share\x becomes \\?\UNC\server\share\x, while an
      // already prefixed path is returned as is.
      if(path.StartsWith(@"\\?\", StringComparison.Ordinal)) {
        return path;
      }
      string full=Path.GetFullPath(path);
      return full.StartsWith(@"\\", StringComparison.Ordinal)
        ? @"\\?\UNC\"+full.Substring(2)
        : @"\\?\"+full;
    }
  }

}
