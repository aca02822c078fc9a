/*
 * Builds the station component's context menu and runs one station solve, either in the current
 * Rhino process or through a local Rhino Compute service. The menu items act on the loaded
 * station's files and execution settings. They are enabled from `_layout`, `_station` and the
 * cached compute status as they stand when the menu opens. Execution-profile choices are written
 * back into the station file and then reloaded. The two synchronous solve paths share one
 * error-reporting pattern: they write outputs, report diagnostics, update `_lastRuntimeError`,
 * finish any pending external-reload execution and set the canvas status. Local Compute execution
 * starts the service if needed, waits for its worker and decodes a BREP from one supported
 * operation.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Rhino;
using DaltaLor.Core;
using DaltaLor.Runtime;

namespace DaltaLor
{
    public partial class DaltaLorStationComponent : GH_Component, IGH_VariableParameterComponent, IDaltaLorAttachedLayoutProfile, IDaltaLorDeferredCanvasPlacement, IDaltaLorWorkflowBundleStation
    {
        /// <summary>
        /// Adds the station commands below the base items. Enable flags are evaluated once, when
        /// the menu opens. Reload and re-layout are always enabled. Folder and log items need their
        /// path to exist at that moment, so a folder created later only becomes usable the next
        /// time the menu opens.
        /// </summary>
        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            global::Grasshopper.Kernel.GH_DocumentObject.Menu_AppendSeparator(menu);
            global::Grasshopper.Kernel.GH_DocumentObject.Menu_AppendItem(menu, "Review & Reload station.md", delegate
            {
                ReloadFromMenu();
            });
            global::Grasshopper.Kernel.GH_DocumentObject.Menu_AppendItem(menu, "Sync current serializable inputs to station.md", delegate
            {
                SyncCurrentInputDefaultsToStationFile(reportToCanvas: true);
            }, _layout != null && _station != null);
            global::Grasshopper.Kernel.GH_DocumentObject.Menu_AppendItem(menu, "Save station state", delegate
            {
                SaveStationStateFromMenu();
            }, _layout != null && _station != null);
            global::Grasshopper.Kernel.GH_DocumentObject.Menu_AppendItem(menu, "Restore latest station state", delegate
            {
                RestoreStationStateFromMenu();
            }, _layout != null);
            global::Grasshopper.Kernel.GH_DocumentObject.Menu_AppendItem(menu, "Create project variant", delegate
            {
                CreateProjectVariant();
            }, _layout != null && _station != null);
            global::Grasshopper.Kernel.GH_DocumentObject.Menu_AppendItem(menu, "Apply latest project variant", delegate
            {
                ApplyLatestProjectVariant();
            }, _layout != null);
            global::Grasshopper.Kernel.GH_DocumentObject.Menu_AppendItem(menu, "Open station folder", delegate
            {
                OpenStationFolder();
            }, _layout != null && Directory.Exists(_layout.StationDirectory));
            global::Grasshopper.Kernel.GH_DocumentObject.Menu_AppendItem(menu, "Open station history folder", delegate
            {
                OpenStationHistoryFolder();
            }, _layout != null && Directory.Exists(_layout.StationHistoryDirectory));
            global::Grasshopper.Kernel.GH_DocumentObject.Menu_AppendItem(menu, "Re-layout DaltaLor default inputs", delegate
            {
                ArrangeOwnedInputUi();
            });
            global::Grasshopper.Kernel.GH_DocumentObject.Menu_AppendItem(menu, "Open variants folder", delegate
            {
                OpenVariantsFolder();
            }, _layout != null && Directory.Exists(_layout.VariantsDirectory));
            global::Grasshopper.Kernel.GH_DocumentObject.Menu_AppendItem(menu, "Open station log", delegate
            {
                OpenStationLog();
            }, _layout != null && File.Exists(_layout.StationLogFilePath));
            // The execution submenu goes after the file commands and before the separator, so the
            // language menu always stays last.
            AppendExecutionMenu(menu);
            global::Grasshopper.Kernel.GH_DocumentObject.Menu_AppendSeparator(menu);
            menu.Items.Add(DaltaLorGuidance.CreateLanguageMenu(this));
        }

        /// <summary>
        /// Every handler in this submenu captures `executionProfile` as it was when the menu
        /// opened. A choice therefore builds its new profile from that snapshot, not from whatever
        /// the file holds at click time.
        /// </summary>
        private void AppendExecutionMenu(ToolStripDropDown menu)
        {
            StationExecutionProfile executionProfile = GetExecutionProfile();
            ToolStripMenuItem executionMenu = new ToolStripMenuItem("Execution: " + executionProfile.DisplayName);
            menu.Items.Add(executionMenu);
            ToolStripMenuItem schedulingMenu = new ToolStripMenuItem("Scheduling");
            executionMenu.DropDownItems.Add(schedulingMenu);
            // Switching scheduling keeps a Local Compute target, since Local Compute runs under
            // either scheduling. Any other target is reset to the default for the chosen mode.
            // Example: with the target at `local_worker`, choosing Synchronous writes
            // `sync`/`current_rhino`.
            AppendExecutionChoice(schedulingMenu, "Synchronous", executionProfile.Scheduling.Equals("sync", StringComparison.Ordinal), enabled: true, delegate
            {
                WriteExecutionProfile(new StationExecutionProfile("sync", executionProfile.Target.Equals("local_compute", StringComparison.Ordinal) ? "local_compute" : "current_rhino", executionProfile.TimeoutSeconds, MigratedFromLegacy: false));
            });
            // With the target at `current_rhino`, choosing Asynchronous writes
            // `async`/`local_worker`. With `local_compute`, it writes `async`/`local_compute`.
            AppendExecutionChoice(schedulingMenu, "Asynchronous", executionProfile.Scheduling.Equals("async", StringComparison.Ordinal), enabled: true, delegate
            {
                WriteExecutionProfile(new StationExecutionProfile("async", executionProfile.Target.Equals("local_compute", StringComparison.Ordinal) ? "local_compute" : "local_worker", executionProfile.TimeoutSeconds, MigratedFromLegacy: false));
            });
            ToolStripMenuItem targetMenu = new ToolStripMenuItem("Execution target");
            executionMenu.DropDownItems.Add(targetMenu);
            // The Current Rhino and Local worker targets force their own scheduling (`sync` and
            // `async` respectively). Local Compute instead keeps the current scheduling.
            AppendExecutionChoice(targetMenu, "Current Rhino", executionProfile.Target.Equals("current_rhino", StringComparison.Ordinal), enabled: true, delegate
            {
                WriteExecutionProfile(new StationExecutionProfile("sync", "current_rhino", executionProfile.TimeoutSeconds, MigratedFromLegacy: false));
            });
            AppendExecutionChoice(targetMenu, "Local Rhino worker", executionProfile.Target.Equals("local_worker", StringComparison.Ordinal), enabled: true, delegate
            {
                WriteExecutionProfile(new StationExecutionProfile("async", "local_worker", executionProfile.TimeoutSeconds, MigratedFromLegacy: false));
            });
            // Enabled only when `CanUseLocalCompute` passes, so a station without a supported
            // compute block cannot select this target.
            AppendExecutionChoice(targetMenu, "Local Rhino Compute", executionProfile.Target.Equals("local_compute", StringComparison.Ordinal), CanUseLocalCompute(), delegate
            {
                WriteExecutionProfile(new StationExecutionProfile(executionProfile.Scheduling, "local_compute", executionProfile.TimeoutSeconds, MigratedFromLegacy: false));
            });
            // Shown checked if the profile already names this target, but it is disabled and its
            // handler does nothing.
            AppendExecutionChoice(targetMenu, "Remote Rhino Compute (planned)", executionProfile.Target.Equals("remote_compute", StringComparison.Ordinal), enabled: false, delegate
            {
            });
            // The label and the Start/Stop/Restart enable states come from the last cached status.
            // They can be stale until Refresh has been run and the menu reopened.
            LocalComputeServiceStatus cachedStatus = DaltaLorLocalComputeRuntime.CachedStatus;
            executionMenu.DropDownItems.Add(new ToolStripSeparator());
            executionMenu.DropDownItems.Add(new ToolStripMenuItem("Local Compute service: " + DaltaLorLocalComputeRuntime.GetMenuLabel(cachedStatus))
            {
                Enabled = false
            });
            ToolStripMenuItem refreshItem = new ToolStripMenuItem("Refresh Local Compute status");
            refreshItem.Click += delegate
            {
                // The returned task is not awaited by the click handler, but
                // `RunComputeServiceMenuCommandAsync` catches its own exceptions and reports them.
                // Refresh passes `false`, so it only repaints the canvas.
                RunComputeServiceMenuCommandAsync(DaltaLorLocalComputeRuntime.RefreshAsync, "refresh", false);
            };
            executionMenu.DropDownItems.Add(refreshItem);
            ToolStripMenuItem startItem = new ToolStripMenuItem("Start Local Compute")
            {
                Enabled = CanUseLocalCompute() && !cachedStatus.IsHealthy
            };
            startItem.Click += delegate
            {
                // Start and Restart pass `recompute: true` so the component re-solves against the
                // newly available service. Stop only repaints.
                RunComputeServiceMenuCommandAsync(DaltaLorLocalComputeRuntime.StartAsync, "start", true);
            };
            executionMenu.DropDownItems.Add(startItem);
            ToolStripMenuItem stopItem = new ToolStripMenuItem("Stop Local Compute")
            {
                Enabled = cachedStatus.CanStop
            };
            stopItem.Click += delegate
            {
                RunComputeServiceMenuCommandAsync(DaltaLorLocalComputeRuntime.StopAsync, "stop");
            };
            executionMenu.DropDownItems.Add(stopItem);
            ToolStripMenuItem restartItem = new ToolStripMenuItem("Restart Local Compute")
            {
                Enabled = cachedStatus.CanStop
            };
            restartItem.Click += delegate
            {
                RunComputeServiceMenuCommandAsync(DaltaLorLocalComputeRuntime.RestartAsync, "restart", true);
            };
            executionMenu.DropDownItems.Add(restartItem);
            executionMenu.DropDownItems.Add(new ToolStripSeparator());
            executionMenu.DropDownItems.Add(new ToolStripMenuItem($"Timeout: {executionProfile.TimeoutSeconds} seconds")
            {
                Enabled = false
            });
            executionMenu.DropDownItems.Add(new ToolStripSeparator());
            ToolStripMenuItem cancelItem = new ToolStripMenuItem("Cancel active asynchronous run")
            {
                Enabled = CanCancelLocalWorker()
            };
            cancelItem.Click += delegate
            {
                CancelLocalWorkerFromMenu();
            };
            executionMenu.DropDownItems.Add(cancelItem);
            executionMenu.DropDownItems.Add(new ToolStripMenuItem("Retry latest asynchronous run now")
            {
                Enabled = CanRetryLatestLocalWorker()
            });
            // The Retry item was added inline, so its handler is attached by taking the last item
            // in the collection. This relies on nothing being added between the two statements.
            ToolStripItemCollection dropDownItems = executionMenu.DropDownItems;
            dropDownItems[dropDownItems.Count - 1].Click += delegate
            {
                RetryLatestLocalWorkerFromMenu();
            };
            ToolStripMenuItem writeSettingsItem = new ToolStripMenuItem("Write explicit execution settings to station.md")
            {
                Enabled = _layout != null && _station != null && _station.Definition.Execution == null
            };
            writeSettingsItem.Click += delegate
            {
                WriteExecutionProfile(executionProfile);
            };
            executionMenu.DropDownItems.Add(writeSettingsItem);
        }

        /// <summary>
        /// Local Compute needs a loaded station with a valid compute block.
        /// </summary>
        private bool CanUseLocalCompute()
            => _station?.Definition.Compute != null && StationComputeContract.IsSupported(_station.Definition);

        /// <summary>
        /// The status line is set on the calling (menu) thread before the await.
        /// `ConfigureAwait(false)` lets the continuation run on a pool thread. That is why every
        /// component, log and canvas update afterwards is marshalled through `InvokeOnUiThread`, on
        /// success and on failure.
        /// </summary>
        private async Task RunComputeServiceMenuCommandAsync(Func<CancellationToken, Task<LocalComputeServiceStatus>> command, string action, bool recompute = false)
        {
            try
            {
                SetCanvasStatus("Compute " + action + "...");
                LocalComputeServiceStatus status = await command(CancellationToken.None).ConfigureAwait(continueOnCapturedContext: false);
                RhinoApp.InvokeOnUiThread((Action)delegate
                {
                    WriteStationLog(StationLogLevel.Information, "Local Compute service " + action + ": " + status.Message);
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, status.Message);
                    SetCanvasStatus(status.IsHealthy ? "Compute healthy" : "Compute stopped");
                    if (recompute)
                    {
                        // Expiring the solution triggers a new solve, which also redraws, so the
                        // separate canvas refresh is only needed in the other branch.
                        ExpireSolution(recompute: true);
                    }
                    else
                    {
                        Instances.ActiveCanvas?.Refresh();
                    }
                });
            }
            catch (Exception ex)
            {
                RhinoApp.InvokeOnUiThread((Action)delegate
                {
                    string text = "Local Compute service " + action + " failed: " + ex.Message;
                    WriteStationLog(StationLogLevel.Error, text);
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, text);
                    SetCanvasStatus("Compute service error");
                    Instances.ActiveCanvas?.Refresh();
                });
            }
        }

        /// <summary>
        /// The choice appears checked when it matches the current profile. Clicking it runs the
        /// supplied action, which usually writes a new profile and reloads.
        /// </summary>
        private static void AppendExecutionChoice(ToolStripMenuItem parent, string label, bool isChecked, bool enabled, Action action)
        {
            ToolStripMenuItem toolStripMenuItem = new ToolStripMenuItem(label)
            {
                Checked = isChecked,
                Enabled = enabled
            };
            toolStripMenuItem.Click += delegate
            {
                action();
            };
            parent.DropDownItems.Add(toolStripMenuItem);
        }

        /// <summary>
        /// With no station loaded, it returns a fixed default of synchronous, current Rhino and 120
        /// seconds, flagged as migrated from legacy. Otherwise the resolution of the legacy mode
        /// and the explicit block is left to `ExecutionContract`.
        /// </summary>
        private StationExecutionProfile GetExecutionProfile()
        {
            if (_station == null)
            {
                return new StationExecutionProfile("sync", "current_rhino", 120, MigratedFromLegacy: true);
            }
            return ExecutionContract.Resolve(_station.Definition.ExecutionMode, _station.Definition.Execution);
        }

        /// <summary>
        /// Does nothing without both a layout and a loaded station. The definition is cloned with
        /// the new settings and saved together with the station's existing markdown body. The
        /// station is then reloaded so the new profile takes effect. A failure is logged and shown
        /// as a runtime error, and no reload happens.
        /// </summary>
        private void WriteExecutionProfile(StationExecutionProfile profile)
        {
            if (_layout == null || _station == null)
            {
                return;
            }
            try
            {
                StationDefinition definition = CloneDefinitionWithExecution(_station.Definition, ExecutionContract.ToSettings(profile));
                StationDocumentStore.Save(_layout.StationFilePath, definition, _station.Markdown);
                WriteStationLog(StationLogLevel.Information, $"Updated execution profile to '{profile.DisplayName}' with timeout {profile.TimeoutSeconds} seconds.");
                ReloadFromMenu();
            }
            catch (Exception ex)
            {
                WriteStationLog(StationLogLevel.Error, "Execution profile update failed: " + ex.GetType().Name + ": " + ex.Message);
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Execution profile update failed: " + ex.Message);
            }
        }

        private void SolveSynchronouslyInCurrentRhino(IGH_DataAccess dataAccess, DaltaLorStationStatus projectStatus, IReadOnlyDictionary<string, object> inputs)
        {
            // Cleared first, so a failed run leaves no report messages from an earlier success.
            _lastReportMessages = Array.Empty<string>();
            try
            {
                // A default token is used, so nothing can cancel this in-process execution and it
                // has no timeout, unlike the Local Compute path.
                StationContext context = new StationContext(inputs, default(CancellationToken), null, _station.Definition.Outputs);
                _compiledStation.Execute(context);
                WriteOutputs(dataAccess, context);
                _lastReportMessages = CompactExecutionEvidence.Messages(context.Diagnostics);
                foreach (string diagnostic in context.Diagnostics)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, diagnostic);
                }
                // Clearing the last error on success means that if the same failure returns later,
                // it is logged again.
                _lastRuntimeError = null;
                CompletePendingExternalReloadExecution(success: true, "Station candidate activated and completed one synchronous Station execution with a valid output contract and no runtime exception. A visual geometry check is still required.", context.Outputs);
                SetCanvasStatus(ResolveSolveStatus(projectStatus, "Ready"));
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Station runtime error: " + ex.Message);
                string text = "Runtime failed: " + ex.GetType().Name + ": " + ex.Message;
                // A log entry is written only when the error text differs from the previous one.
                // Repeated solves that fail the same way therefore add one log line, while every
                // solve still shows the runtime message.
                if (!string.Equals(_lastRuntimeError, text, StringComparison.Ordinal))
                {
                    WriteStationLog(StationLogLevel.Error, text);
                    _lastRuntimeError = text;
                }
                CompletePendingExternalReloadExecution(success: false, text, null);
                SetCanvasStatus("Runtime error");
            }
        }

        private void SolveSynchronouslyWithLocalCompute(IGH_DataAccess dataAccess, DaltaLorStationStatus projectStatus, IReadOnlyDictionary<string, object> inputs, StationExecutionProfile profile)
        {
            // Stays null until the job is created. The timeout handler below only applies once a
            // job exists. A cancellation thrown earlier, for example while building the snapshot,
            // falls through to the general handler.
            StationExecutionJob job = null;
            try
            {
                StationLocalWorkerSnapshot snapshot = BuildLocalWorkerSnapshot(inputs, profile);
                // The snapshot fixes the inputs, the compute settings and the content and input
                // hashes before the request is sent. The next statement's token source cancels
                // after `TimeoutSeconds` (120 by default), and the solve thread then blocks on the
                // asynchronous request until it finishes or is cancelled.
                job = StationExecutionJob.Create(snapshot.ProjectId, snapshot.InstanceId, snapshot.StationContentSha256, snapshot.InputFingerprintSha256, snapshot.Profile).Start();
                using CancellationTokenSource cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(profile.TimeoutSeconds));
                (IReadOnlyDictionary<string, object> Outputs, IReadOnlyList<string> Messages) result = ExecuteLocalComputeRequestAsync(snapshot, cancellationTokenSource.Token).GetAwaiter().GetResult();
                // The outputs are fingerprinted and the result is accepted against the same
                // station-content and input hashes captured in the snapshot. Only then are outputs
                // written to the component.
                job.Succeed(ComputeOutputFingerprint(result.Outputs)).AcceptResult(snapshot.StationContentSha256, snapshot.InputFingerprintSha256);
                WriteOutputs(dataAccess, result.Outputs);
                foreach (string message in result.Messages)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, message);
                }
                WriteStationLog(StationLogLevel.Information, "Synchronous Local Compute job " + job.JobId + " completed successfully.");
                _lastRuntimeError = null;
                CompletePendingExternalReloadExecution(success: true, "Station candidate activated and completed one synchronous Local Compute execution with a valid output contract and no runtime exception. A visual geometry check is still required.", result.Outputs);
                SetCanvasStatus(ResolveSolveStatus(projectStatus, "Compute ready"));
            }
            catch (OperationCanceledException) when (job != null)
            {
                StationExecutionJob timedOutJob = job.TimeOut();
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, timedOutJob.ErrorMessage);
                WriteStationLog(StationLogLevel.Warning, "Synchronous Local Compute job " + job.JobId + " timed out.");
                _lastRuntimeError = timedOutJob.ErrorMessage;
                CompletePendingExternalReloadExecution(success: false, timedOutJob.ErrorMessage, null);
                SetCanvasStatus("Compute timed out");
            }
            catch (Exception ex)
            {
                string text = "Local Compute failed: " + ex.GetType().Name + ": " + ex.Message;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, text);
                if (!string.Equals(_lastRuntimeError, text, StringComparison.Ordinal))
                {
                    WriteStationLog(StationLogLevel.Error, text);
                    _lastRuntimeError = text;
                }
                CompletePendingExternalReloadExecution(success: false, text, null);
                SetCanvasStatus("Compute error");
            }
        }

        /// <summary>
        /// The inputs are validated and read before the service is started, so a missing or wrongly
        /// typed input fails without touching Local Compute. Progress goes to 0.02 after the
        /// inputs, 0.10 after the service is ensured, 0.15 once the worker answers a probe, and 1.0
        /// after the BREP is decoded.
        /// </summary>
        private async Task<(IReadOnlyDictionary<string, object> Outputs, IReadOnlyList<string> Messages)> ExecuteLocalComputeRequestAsync(StationLocalWorkerSnapshot snapshot, CancellationToken cancellationToken, Action<double> progressReporter = null)
        {
            StationComputeSettings compute = snapshot.Compute ?? throw new InvalidOperationException("The station has no compute block.");
            // This is the only compute operation handled. Any other operation name in the compute
            // block fails before any network activity.
            if (!compute.Operation.Equals("brep.create_baseball_sphere", StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Unsupported Compute operation '" + compute.Operation + "'.");
            }

            Rhino.Geometry.Point3d center = ReadComputePoint(snapshot.Inputs, compute.CenterInput);
            double radius = ReadComputeNumber(snapshot.Inputs, compute.RadiusInput);
            double tolerance = ReadComputeNumber(snapshot.Inputs, compute.ToleranceInput);
            Uri server = new Uri(compute.Server, UriKind.Absolute);
            progressReporter?.Invoke(0.02);

            LocalComputeServiceStatus serviceStatus = await DaltaLorLocalComputeRuntime.EnsureStartedAsync(server, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            progressReporter?.Invoke(0.10);
            using HttpClient httpClient = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            RhinoComputeClient client = new RhinoComputeClient(httpClient, server);
            RhinoComputeProbeResult probe = await WaitForComputeWorkerAsync(client, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            progressReporter?.Invoke(0.15);
            RhinoComputeGeometryResult geometryResult = await client.CreateBaseballSphereAsync(center.X, center.Y, center.Z, radius, tolerance, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            // A result that arrives after the token has been cancelled is discarded rather than
            // turned into outputs.
            cancellationToken.ThrowIfCancellationRequested();
            // The response's geometry JSON is deserialized through RhinoCommon. Anything that is
            // not a BREP, including a null result, is rejected as invalid data.
            Rhino.Geometry.Brep brep = Rhino.Runtime.CommonObject.FromJSON(geometryResult.GeometryJson) as Rhino.Geometry.Brep ?? throw new InvalidDataException("Rhino Compute returned geometry that is not a BREP.");
            progressReporter?.Invoke(1.0);
            // A single-entry, case-insensitive dictionary keyed by the compute block's geometry
            // output name. The station's other outputs receive nothing from this path.
            Dictionary<string, object> outputs = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { [compute.GeometryOutput] = brep };
            return (outputs, new[] { "Local Rhino Compute " + probe.RhinoVersion + " returned the BREP from " + probe.Server + ".", serviceStatus.Message });
        }

        /// <summary>
        /// Tries up to 40 probes, with a 500 ms pause after each failed attempt except the last.
        /// That gives 39 pauses, about 19.5 seconds plus probe time, which is the 20 seconds named
        /// in the final message. Only HTTP and invalid-data errors are retried. Other exceptions
        /// and cancellation propagate at once.
        /// </summary>
        private static async Task<RhinoComputeProbeResult> WaitForComputeWorkerAsync(RhinoComputeClient client, CancellationToken cancellationToken)
        {
            Exception lastError = null;
            for (int attempt = 0; attempt < 40; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    return await client.ProbeAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                }
                catch (Exception ex) when (ex is HttpRequestException || ex is InvalidDataException)
                {
                    lastError = ex;
                    if (attempt < 39)
                    {
                        await Task.Delay(TimeSpan.FromMilliseconds(500), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                    }
                }
            }

            // Reached only when every attempt failed with a retryable error. The last such error
            // is kept as the inner exception.
            throw new InvalidOperationException("Local Compute is healthy, but its Rhino worker did not become request-ready within 20 seconds.", lastError);
        }

        /// <summary>
        /// Accepts either a raw RhinoCommon point or a Grasshopper point wrapper. Any other value
        /// type, or a missing key, throws.
        /// </summary>
        private static Rhino.Geometry.Point3d ReadComputePoint(IReadOnlyDictionary<string, object> inputs, string id)
        {
            if (!inputs.TryGetValue(id, out object value))
            {
                throw new InvalidOperationException("Compute input '" + id + "' has no value.");
            }
            return value switch
            {
                Rhino.Geometry.Point3d point => point,
                Grasshopper.Kernel.Types.GH_Point gh => gh.Value,
                _ => throw new InvalidOperationException("Compute input '" + id + "' must be a point."),
            };
        }

        private static double ReadComputeNumber(IReadOnlyDictionary<string, object> inputs, string id)
        {
            if (!inputs.TryGetValue(id, out object value))
            {
                throw new InvalidOperationException("Compute input '" + id + "' has no value.");
            }
            // The order matters. Exact numeric types and `GH_Number` are matched before the
            // general `IConvertible` case. A string such as "2.5" is converted with the invariant
            // culture, so the period is the decimal separator whatever the machine's culture.
            double number = value switch
            {
                double d => d,
                float f => f,
                int i => i,
                Grasshopper.Kernel.Types.GH_Number gh => gh.Value,
                IConvertible convertible => convertible.ToDouble(CultureInfo.InvariantCulture),
                _ => throw new InvalidOperationException("Compute input '" + id + "' must be numeric."),
            };
            // NaN and both infinities are rejected, so a radius or tolerance can never reach
            // Compute as a non-finite value.
            if (!double.IsFinite(number))
            {
                throw new InvalidOperationException("Compute input '" + id + "' must be finite.");
            }
            return number;
        }
    }

}
