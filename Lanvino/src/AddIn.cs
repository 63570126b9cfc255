using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using ExcelDna.Integration;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    [System.Runtime.InteropServices.ComVisible(true)]
    public sealed class AddIn : IExcelAddIn
    {
        static Excel.Application _app;
        static Timer _rebindTimer;

        // One registered name for every app-level event handler, so the whole
        // set can be removed and superseded inside one Excel session.
        const string EventsName = "cymelor";

        static long _loadMark;
        static long _loadPhase;
        static volatile bool _tornDown;
        static int _rebindCount;

        // The hook surface announces its own readiness each time it is built,
        // and FreshnessEventsReady reads that announcement rather than
        // remembering it.
        internal static bool FreshnessEventsReady => Capabilities.FreshnessReady;

        // Throws the one-line reason write commands are off right now, if any.
        internal static void RequireWriteReady()
        {
            var why = WriteRefusal();
            if (why != null) throw new InvalidOperationException(why);
        }

        // The one-line reason write commands are off right now, or null when
        // they may run. Excel's own EnableEvents flag is part of the answer.
        internal static string WriteRefusal()
        {
            bool eventsOn;
            try { eventsOn = _app != null && _app.EnableEvents; }
            catch { eventsOn = false; }
            return Capabilities.WriteRefusal(eventsOn);
        }

        // One attach path for every event, named for the capability it
        // carries; a failed attach is noted as a missing module.
        static void Attach(string name, Action subscribe) =>
            Capabilities.Attach(name, subscribe, (eventName, ex) => NoteFailure(eventName + " event", ex));

        public void AutoOpen()
        {
            LoadStart();
            _tornDown = false;
            // The window hook is subclassed BEFORE the payload loads.
            WindowSubclass.Open();
            // DevAccess must hold its identity check before the ribbon is first
            // drawn, and must know what to do when the owner read arrives late.
            DevAccess.IsGdevCommand = Ribbon.IsGdevCommand;
            DevAccess.OwnerReadLate = OnOwnerReadLate;
            Settings.Load();
            LoadMark("settings");
            CrashRecords.Install();

            // The add-in's own log routing, installed before the payload load so
            // every later message reaches it.
            ExcelDnaLog.Install();

            // Knobs for the capture budgets, read from the environment.
            var capture = Settings.EnvLong("LANVINO_CAPTURE_BUDGET_MS");
            if (capture is long ms)
            {
                JournalCaps.CaptureBudgetMs = ms;
                Log.Info($"Capture budget pinned by LANVINO_CAPTURE_BUDGET_MS: {ms:N0} ms " +
                         $"(shipped {200L:N0} ms)");
            }
            var trim = Settings.EnvLong("LANVINO_TRIM_BUDGET_MS");
            if (trim is long trimMs)
            {
                TrimEdit.BudgetMs = trimMs;
                Log.Info($"Trim capture budget pinned by LANVINO_TRIM_BUDGET_MS: {trimMs:N0} ms " +
                         $"(shipped {2000:N0} ms)");
            }

            Licence.Load();
            LoadMark("licence");

            // Capture the Excel Application ONCE, up front. Everything below
            // registers with it, so a failure here aborts the whole routine.
            try { _app = (Excel.Application)ExcelDnaUtil.Application; }
            catch (Exception ex)
            {
                // Without the Application nothing can register, so everything below, the shortcuts
                // too, is skipped; the window hook and logging above stay installed.
                Log.Error("AutoOpen could not reach the Excel Application — the add-in is inert", ex);
                return;
            }
            LoadMark("Application");
            ExcelEvents.Open(_app);

            LoadPhase("1");

            try
            {
                // Phase 2a: the native payload load.
                try
                {
                    NativeMaterialise.Install(_app);
                    LoadMark("payload");
                    LoadPhase("2a");
                }
                catch (Exception ex)
                {
                    Log.Error("AutoOpen stopped at the payload — the add-in is loaded but INERT. " +
                        "NativeMaterialise.FailureReason is set, so CommandRegistry.Dispatch refuses " +
                        "every command by name at the point of use, and phase 3 binds the shortcuts " +
                        "anyway so a chord reaches that refusal instead of falling through to " +
                        "Excel's own binding.",
                        ex);
                    // This return runs the finally below, so shortcuts are still bound and each
                    // chord reaches the refusal instead of Excel's own binding.
                    return;
                }

                WireModules(_app);
            }
            catch (Exception ex)
            {
                Log.Error("AutoOpen: the module wiring failed outside any single module — the add-in is " +
                    "HALF-WIRED and no command refuses at the point of use.", ex);
            }
            finally
            {
                // Phase 3: shortcuts, bound on every exit of AutoOpen.
                LoadStart();
                RegisterHotkey();
                LoadMark("shortcuts");
                LoadPhase("3");
                // The per-phase lines were queued as each phase closed; here is
                // where they reach the log.
                LoadWrite();

                // OnKey registrations do not always survive startup: re-bind a
                // fixed number of times, then stop.
                _rebindCount = 0;
                // The timer first fires after 2000 ms and then every 8000 ms; each tick queues
                // RegisterHotkey onto Excel's main thread, because OnKey must not be called from
                // the timer's thread pool thread. RegisterHotkey stops the timer after the third
                // counted attempt, and the bind just above counts as the first, so this timer adds
                // at most two more.
                _rebindTimer = new Timer(_ => { try { ExcelAsyncUtil.QueueAsMacro(RegisterHotkey); } catch { } }, null, 2000, 8000);
            }
        }

        // Everything after the native payload. Per-module try/catch: one failing
        // wiring step must not leave the other modules unwired for a session
        // that otherwise loaded fine.
        static void WireModules(Excel.Application app)
        {
            LoadStart();
            // Cleared because WireModules can run a second time from the payload retry, and the
            // report must then list only that pass's failures.
            _failedModules.Clear();
            Hook("session log header", () => Log.SessionHeader(app));
            Hook("binding self-check", BindingSelfCheck.Run);
            // The Explorer's acting-workbook name and the live book names,
            // wired past an assembly boundary.
            Hook("explorer session identity", () =>
            {
                ExplorerSession.LiveWorkbookName = () => Commands.TracedWorkbook;
                ExplorerSession.LiveBookName = XBook.LiveNameOf;
            });
            Hook("findings run", FindingsRun.Install);
            Hook("snapshot book keys", () =>
            {
                SnapshotBuilder.BookId = (wb, mint) => mint ? XBook.IdOf(wb) : XBook.KnownId(wb);
                SnapshotBuilder.IdByName = XBook.IdByName;
                SnapshotBuilder.SheetNamesGone = MarkReadersElsewhere;
                SnapshotBuilder.OtherBookStale = book => ExplorerSession.InvalidateWorkbook(book);
            });
            // Reads the add-in performs itself are not user changes.
            ExcelEvents.IsOwnRead = () => ShadowRecorder.IsSelfReading || SheetRead.InOwnRead;
            ExcelRepeat.Owner = ActionHistory.RepeatTakenByRead;
            ExcelEvents.Dropped = OnEventDropped;
            Painting.Repainted = () => { Ribbon.RefreshToggles(); Legend.RefreshIfOpen(); };
            ExplorerPaneControl.OpenSettingsAt = page => SettingsWebDialog.Show(page);
            AboutModel.SettingsUnavailable = SettingsWebDialog.WhyUnavailable;
            WebDialog.OpenSettings = over =>
                CommandRegistry.Dispatch("settings", "Settings", () => SettingsWebDialog.Show(null, over));
            Licence.ShowAboutWeb = AboutWebDialog.ShowModal;
            Painting.RepainterFor = PainterRegistry.RepainterOf;
            TraceLinesView.RevealHidden = (sheet, cells, book) =>
                CommandRegistry.Dispatch("unhide_cell", "Unhide Cell", () =>
                {
                    var reply = UnhideAll.Cell(sheet, cells, book);
                    if (GridJump.To(sheet, cells, book))
                        StatusBarSafe.Set((Excel.Application)ExcelDnaUtil.Application, reply);
                });
            // Capabilities are reset before the events attach, so readiness reflects only this
            // pass.
            Capabilities.Reset();
            LoadMark("before the events");
            Attach("SheetChange",         () => ExcelEvents.SheetChange.Add(EventOrder.Model, EventsName, OnSheetChange));
            Attach("SheetSelectionChange", () => ExcelEvents.SheetSelectionChange.Add(EventOrder.Model, EventsName, OnSheetSelectionChange));
            Attach("SheetCalculate",      () => ExcelEvents.SheetCalculate.Add(EventOrder.Model, EventsName, OnSheetCalculate));
            // AfterCalculate is the event-driven end of a recalculation,
            // whichever agency drove it.
            Attach("AfterCalculate",      () => ExcelEvents.AfterCalculate.Add(EventOrder.Model, EventsName, OnAfterCalculate));
            Attach("SheetActivate",       () => ExcelEvents.SheetActivate.Add(EventOrder.Model, EventsName, OnSheetActivate));
            Attach("WorkbookActivate",    () => ExcelEvents.WorkbookActivate.Add(EventOrder.Model, EventsName, OnWorkbookActivate));
            Attach("WorkbookBeforeClose", () => ExcelEvents.WorkbookBeforeClose.Add(EventOrder.Model, EventsName, OnWorkbookBeforeClose));
            Attach("WorkbookAfterSave",   () => ExcelEvents.WorkbookAfterSave.Add(EventOrder.Model, EventsName, OnWorkbookAfterSave));
            Attach("NewWorkbook",         () => ExcelEvents.NewWorkbook.Add(EventOrder.Model, EventsName, OnNewWorkbook));
            LoadMark("Excel events");
            // The undo shadow recorder. Prime it with the sheet that is active right
            // now, so the very first edit is snapshotted rather than taken unseen.
            Hook("shadow recorder prime", () => ShadowRecorder.OnSheetActivate(app.ActiveSheet));
            Hook("contributing cells (the focused highlight)", ContributingCells.Install);
            Hook("Alt+click sheet navigation", MouseNav.Install);
            Hook("Alt and Ctrl+Alt wheel", WheelNav.Install);
            Hook("trace views follow loop", TraceFollow.Install);
            Hook("Follow Explorer", ExplorerFollow.Install);
            Hook("trace view: auto-paint", AutoPaint.Install);
            Hook("Visualise Formulas", VisualisePainter.Install);
            Hook("trace views overlay", OverlayHost.Install);
            Hook("formula bar highlight", FormulaBarHighlight.Install);
            Hook("Smart Anchor", SmartAnchor.Install);
            Hook("Same Edit", SameEdit.Install);
            Hook("Predictive Connections", PredictConnections.Install);
            Hook("idle reader", IdleReader.Install);
            Hook("sheet inventory", NoteOpenBooks);
            Hook("slide-to-keep right-click", StructuralHint.InstallContextMenuAtIdle);
            Hook("slide-to-keep key/mouse hooks", StructuralHint.InstallInputHooks);
            Hook("native format watch", NativeFormatWatch.Install);
            Hook("click watch", ClickWatch.Install);
            ReportWiring(app);
            LoadPhase("2b");
            // The per-module lines were queued like the others and reach the
            // log here, in one place.
            LoadWrite();
        }

        // A payload load AutoOpen never started is tried again; on success the
        // modules it skipped are wired now.
        internal static bool RetryUnstartedPayload()
        {
            var app = _app;
            if (_tornDown || app == null) return false;
            // Returns false unless the payload was never started and the retry succeeded; a
            // payload that failed after starting is not retried here.
            if (!NativeMaterialise.RetryIfUnstarted(app)) return false;
            try { StatusBarSafe.Clear(app); } catch { }
            try { WireModules(app); }
            catch (Exception ex)
            {
                Log.Error("Payload retry: the module wiring failed outside any single module — the add-in is " +
                    "HALF-WIRED and no command refuses at the point of use.", ex);
            }
            Log.Info("Payload retry succeeded — the modules AutoOpen skipped are wired now");
            return true;
        }

        // The wiring report: one line when everything installed, otherwise the
        // missing modules by name, in the log and on the status bar.
        static void ReportWiring(Excel.Application app)
        {
            string ver;
            try { ver = NativeCore.Version(); }
            catch (Exception ex) { ver = "engine version unreadable"; Log.Error("Could not read the engine version", ex); }
            if (_failedModules.Count == 0)
            {
                Log.Info($"AutoOpen ok — Lanvino {ProductVersion.Current} · {ver}");
                return;
            }
            var missing = string.Join(", ", _failedModules);
            Log.Error(
                $"AutoOpen finished HALF-WIRED — {_failedModules.Count} module(s) did not " +
                $"install: {missing}. Those capabilities are missing for this session; " +
                $"unaffected capabilities remain available; operations needing missing safety hooks refuse. " +
                $"cymelor {ProductVersion.Current} · engine: {ver}", null);
            StatusBarSafe.Set(app,
                $"cymelor started with {_failedModules.Count} module(s) missing: " +
                $"{missing} — see the log");
        }

        public void AutoClose() => Teardown("AutoClose (the add-in is unloaded)", true);

        // Every unsubscribe and every timer stop, in one place: unload (hotkeys!)
        // and user switch both need them, and a hook left behind outlives the session.
        // Each step is stopped independently, and on a full unload every hotkey
        // is released.
        internal static void Teardown(string why, bool unload)
        {
            // Each teardown step gets its own guard: one that throws must not
            // stop the steps after it.
            void Step(string name, Action off)
            {
                try { off(); }
                catch (Exception ex)
                {
                    Log.Error($"Teardown ({why}): {name} failed - the steps after it still run",
                              ex);
                }
            }

            // Teardown can be reached twice, by AutoClose and then by Excel exiting; _tornDown
            // makes the second call return at once, and every queued macro and the re-bind path
            // check the same flag so nothing runs against released state.
            if (_tornDown) return;   // unload → later Excel exit → here again; once is the run
            _tornDown = true;
            int openBooks = -1;
            try { openBooks = _app?.Workbooks.Count ?? -1; } catch { }
            Log.Info($"Teardown: {why} - hooks, timers and events off ({openBooks} workbook(s) open)");
            // Events come off before any module is shut down, so no handler runs against a
            // half-torn-down module.
            UnsubscribeAppEvents();
            try
            {
                Step("the hotkey re-bind timer", () => { _rebindTimer?.Dispose(); _rebindTimer = null; });
                Step("MouseNav.Uninstall", MouseNav.Uninstall);
                Step("WheelNav.Uninstall", WheelNav.Uninstall);
                Step("CopySpecial.Shutdown", CopySpecial.Shutdown);
                Step("SameEdit.Shutdown", SameEdit.Shutdown);
                Step("SmartAnchor.Shutdown", SmartAnchor.Shutdown);
                Step("PredictConnections.Shutdown", PredictConnections.Shutdown);
                Step("TypingWatch.Shutdown", TypingWatch.Shutdown);
                Step("TabArm.Shutdown", TabArm.Shutdown);
                Step("ActionHistory.Shutdown", ActionHistory.Shutdown);
                Step("GridJump.Shutdown", GridJump.Shutdown);
                Step("PeekView.Shutdown", PeekView.Shutdown);
                Step("RouteView.Shutdown", RouteView.Shutdown);
                Step("TraceFollow.Uninstall", TraceFollow.Uninstall);
                Step("IdleReader.Uninstall", IdleReader.Uninstall);
                Step("StructuralHint.UninstallContextMenu", StructuralHint.UninstallContextMenu);
                Step("StructuralHint.UninstallInputHooks", StructuralHint.UninstallInputHooks);
                Step("NativeFormatWatch.Uninstall", NativeFormatWatch.Uninstall);
                Step("ExplorerActivation.Shutdown", ExplorerActivation.Shutdown);
                Step("PaneManager.DisposeWindow", PaneManager.DisposeWindow);
                Step("NameManagerForm.Shutdown", NameManagerForm.Shutdown);
                Step("ClickWatch.Uninstall", ClickWatch.Uninstall);
                Step("FormulaBarHighlight.Shutdown", FormulaBarHighlight.Shutdown);
                Step("OverlayHost.Shutdown", OverlayHost.Shutdown);
                Step("SheetSizes.Shutdown", SheetSizes.Shutdown);
                Step("WindowSubclass.CloseAll", WindowSubclass.CloseAll);
                if (unload) Step("Painting.RestoreAll", Painting.RestoreAll);

                // Hotkeys are released only on unload. On exit Excel is going away with its
                // bindings, and calling OnKey then can throw.
                if (_app != null && unload)
                {
                    foreach (var def in CommandRegistry.AllPossibleKeys())
                    {
                        // Passing Type.Missing as the procedure restores Excel's own behaviour for
                        // that key. AllPossibleKeys is used instead of the current settings, so a
                        // key bound under an older setting is released too.
                        try { _app.OnKey(def, System.Type.Missing); }
                        catch (Exception ex) { Log.Error($"Could not release hotkey '{def}'", ex); }
                    }
                }
            }
            catch (Exception ex) { Log.Error($"Teardown ({why}) stopped part-way", ex); }
            // ReleaseComStatics runs outside the big try, so a throw in the steps above still lets
            // the per-book state, the stashes and the undo chain go.
            ReleaseComStatics(unload);
            Step("CrashRecords.Shutdown", CrashRecords.Shutdown);
            Log.Flush();
            // On unload the process and Excel carry on, so the Application reference is kept; only
            // the exit path below nulls it and forces two collect-and-finalise rounds.
            if (unload) return;   // the add-in is unloaded; nothing else here can help

            try
            {
                _app = null;
                // Two rounds are needed because the first round's finalisers release runtime
                // callable wrappers that can themselves only be collected by the second round; COM
                // references still held keep Excel's process from closing.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            catch (Exception ex) { Log.Error("Teardown: releasing COM references failed", ex); }
        }

        // The app-level Excel events this add-in attached, each off exactly once.
        // Kept together because a hook left on Excel after the add-in is gone is a
        // crash on the next click anywhere in the app.
        static void UnsubscribeAppEvents() => ExcelEvents.Close();

        // Let go of the per-book state, the Safe Delete stashes and the undo
        // chain. On unload the undo bindings are restored; on Excel exit the
        // stashes are deleted while Excel still answers, so none rides a later
        // save into a workbook.
        static void ReleaseComStatics(bool unload)
        {
            // One owner's failure must not stop the next one.
            void Let(string owner, Action release)
            {
                try { release(); }
                catch (Exception ex) { Log.Error($"Teardown: {owner} could not let go of its Excel objects", ex); }
            }

            Books.ForgetAll(TeardownFailed);
            Log.Info($"Teardown: book state let go by {string.Join(", ", Books.Owners)}");
            if (unload)
            {
                Let("Safe Delete", () =>
                {
                    var forgotten = SafeDelete.DropAll("the add-in was turned off", false);
                    if (forgotten > 0)
                        Log.Error($"Teardown: {forgotten} Safe Delete stash(es) could not be deleted - " +
                                  $"a very-hidden cymelor sheet stays in its book", null);
                });
                Let("Undo history", () =>
                {
                    var dropped = ActionHistory.ReleaseAll();
                    // Give Excel its own Undo/Repeat back when the recorder had them.
                    if (_app != null && ShadowRecorder.WasArmed)
                    {
                        // Empty strings give Undo and Repeat back to Excel. This happens only when
                        // the recorder armed them, so an unarmed session leaves Excel's bindings
                        // untouched.
                        _app.OnUndo("", "");
                        _app.OnRepeat("", "");
                    }
                    ShadowRecorder.NoteDisarmed();
                    Log.Info($"Teardown: the undo chain let go of {dropped} entr(y/ies) - the add-in was turned off");
                });
            }
            else
            {
                Let("Safe Delete (exit)", () =>
                {
                    // The true flag is passed only on exit, where deletion has to happen while
                    // Excel still answers; any stash left then rides the next Save of an unsaved
                    // book as a very-hidden sheet.
                    var forgotten = SafeDelete.DropAll("Excel is exiting", true);
                    if (forgotten > 0)
                        Log.Error($"Teardown: {forgotten} Safe Delete stash(es) in an unsaved book could not be deleted - " +
                                  $"a Save now would keep a very-hidden cymelor sheet", null);
                });
                Let("Undo history", () =>
                    Log.Info($"Teardown: the undo chain let go of {ActionHistory.ReleaseAll()} entr(y/ies) - Excel is exiting"));
            }
            // This runs on both paths after DropAll, so any stash DropAll could not delete is
            // still let go of in memory.
            Let("Safe Delete", () =>
            {
                var forgotten = SafeDelete.ForgetAll();
                if (forgotten > 0)
                    Log.Info($"Teardown: {forgotten} Safe Delete stash(es) let go of - " +
                             $"each very-hidden sheet stays in its book as Excel closes it");
            });
        }

        static void ReapFailed(string owner, Exception ex) =>
            Log.Error($"Closed-book cleanup: {owner} failed", ex);

        static void TeardownFailed(string owner, Exception ex) =>
            Log.Error($"Teardown: {owner} could not let go of its Excel objects", ex);

        // Bind every registered shortcut that a setting has given a key. Called once
        // at load and again by RegisterHotkey, because Excel can replace OnKey
        // bindings while a workbook is opening. An empty setting binds nothing.
        internal static void ApplyShortcuts()
        {
            if (_app == null) return;

            int bound = 0, rejected = 0, held = 0;
            foreach (var cmd in CommandRegistry.All)
            {
                string key = Settings.KeyFor(cmd);
                // An empty key is skipped, not unbound; ReapplyShortcuts releases the old keys
                // before this runs.
                if (string.IsNullOrEmpty(key)) continue;   // an empty setting clears the binding
                // Commands DevAccess refuses are counted as held and never bound; OnOwnerReadLate
                // rebinds once the verdict allows them.
                if (!DevAccess.Allows(cmd.Id)) { held++; continue; }

                try { _app.OnKey(key, cmd.Macro); bound++; }
                catch (Exception ex)
                {
                    rejected++;
                    Log.Error($"OnKey '{key}' → {cmd.Label} rejected by Excel — that shortcut is unbound", ex);
                }
            }

            Log.Info($"Shortcuts bound: {bound}" +
                     (rejected > 0 ? $", {rejected} rejected by Excel" : "") +
                     (held > 0 ? $", {held} g.dev held back (not the owner)" : ""));
        }

        // The owner read arrived late: on the main thread, re-read the shortcut
        // settings, rebind every key, redraw the ribbon and bring back the
        // trace views and drawer option that the verdict now allows.
        static void OnOwnerReadLate()
        {
            try
            {
                ExcelAsyncUtil.QueueAsMacro(() =>
                {
                    // Queued work may run after teardown; the check stops a rebind on an unloaded
                    // add-in.
                    if (_tornDown) return;
                    try
                    {
                        Settings.NormaliseShortcuts(Settings.Current);
                        ApplyShortcuts();
                        Ribbon.RefreshAll();
                        TraceFollow.ReconcileWithSettings();   // the g.dev trace view its settings name
                        ExplorerWindow.AppearanceChanged(null);  // the drawer option, for the owner
                        Log.Info("DevAccess: the owner read late - g.dev keys bound, tab shown, saved g.dev trace views on, drawer option shown");
                    }
                    catch (Exception ex)
                    {
                        Log.Error("DevAccess: the late owner read could not bring g.dev's keys and views back - restart Excel for them", ex);
                    }
                });
            }
            catch (Exception ex)
            {
                Log.Error("DevAccess: the late owner read could not be queued - restart Excel for g.dev's keys", ex);
            }
        }

        internal static void ReapplyShortcuts(IEnumerable<string> previousKeys)
        {
            if (_app == null) return;
            foreach (var key in previousKeys)
            {
                if (string.IsNullOrEmpty(key)) continue;
                try { _app.OnKey(key, System.Type.Missing); }
                catch (Exception ex) { Log.Error($"Could not release hotkey '{key}'", ex); }
            }
            ApplyShortcuts();
            Log.Info("Shortcuts re-applied from settings");
        }

        // Excel can silently drop an OnKey binding during startup or workbook
        // activation, so the bindings are asserted again a fixed number of times.
        static void RegisterHotkey()
        {
            if (_tornDown) return;
            try
            {
                ApplyShortcuts();
            }
            catch (Exception ex)
            {
                Log.Error("OnKey registration failed", ex);
            }
            finally
            {
                // A fixed number of attempts, then the timer stops.
                if (++_rebindCount >= 3) _rebindTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        // ---- CHANGE NOTIFICATIONS --------------------------------------------

        // Dirty marking for the ENGINE's snapshot.
        static void OnSheetChange(SheetEvent e)
        {
            var sh = e.Sheet;
            var target = e.Target;
            try
            {
                bool paintChanged = false;
                if (sh is Excel.Worksheet ws)
                {
                    var book = (Excel.Workbook)ws.Parent;
                    string bookName = book.Name;
                // The extent first, because marking is where one edit fails and a
                // failure there names where Excel said it was.
                var areas = SnapshotBuilder.AreasOf(target);
                // Each marking step has its own guard; a failure in one must not skip the
                // kept-block update or the inbound marks after it.
                try { SnapshotBuilder.Instance.MarkChanged(book, ws.Name, areas); }
                catch (Exception ex)
                {
                    NoteDirtyMarkFailure("SheetChange (this sheet)", ex);
                }
                // The kept blocks are told about the change; only a change covering
                // whole rows or columns alters their geometry.
                var whole = CoversWholeLines(ws, areas);
                // The whole flag tells the kept blocks that their geometry shifted; a partial edit
                // only needs re-reading.
                try { SheetRead.Changed(ws, bookName, ws.Name, areas, whole); }
                catch (Exception ex)
                {
                    NoteDirtyMarkFailure("SheetChange (kept blocks)", ex);
                    // Forgetting is as load-bearing as re-reading: a failed update
                    // must not leave the old shape answering.
                    try { SheetRead.ForgetBook(book, bookName); }
                    catch (Exception ex2)
                    {
                        NoteDirtyMarkFailure("SheetChange (forgetting kept blocks)",
                            ex2);
                    }
                }
                // Sheets POINTING AT this one have no marks of their own, so an
                // insert or delete of whole lines marks them too.
                if (whole)
                {
                    try { foreach (var dependent in MarkInbound(book, ws.Name,
                              "a whole row or column inserted or deleted"))
                            ExplorerSession.InvalidateWorkbook(dependent); }
                    catch (Exception ex)
                    {
                        NoteDirtyMarkFailure("SheetChange (sheets pointing in)", ex);
                    }
                }
                // Other places a user action changed at the same time (a
                // cut-paste), marked the same way. Only while no command of our
                // own is writing.
                if (!ShadowRecorder.IsSelfWriting)
                {
                    foreach (var (other, _, osheet) in ActionChanges.Note(
                                 book.Application, book, bookName, ws.Name, whole))
                    {
                        // The changed sheet itself was already marked above.
                        if (whole && other == (object)book && osheet == ws.Name)
                            continue;
                        try { foreach (var dependent in MarkInbound(
                                  (Excel.Workbook)other, osheet,
                                  "a partial shift, or one command changing it and " +
                                  "another place (a cut-paste)"))
                                ExplorerSession.InvalidateWorkbook(dependent); }
                        catch (Exception ex)
                        {
                            NoteDirtyMarkFailure("SheetChange (readers of a cut-paste's sheets)", ex);
                        }
                    }
                }
                // A value EDIT to a cell the Explorer shows is not recalculated — it only paints — so
                // invalidate the session by hand.
                ExplorerSession.InvalidateWorkbook(bookName);
                // The paint follows the edit; a change to it is recorded as our write.
                paintChanged = Painting.OnSheetChanged(ws);
                if (paintChanged)
                    ActionChanges.NoteOurWrite();
                } // end if ws is Worksheet

                StructuralHint.CompletePending(sh, target);
                bool undoable = ShadowRecorder.OnSheetChange(sh, target);
                var app = (Excel.Application)ExcelDnaUtil.Application;
                // When the paint changed as part of an undoable user edit, the silent transaction
                // records our paint write alongside it, so one Undo reverts both; otherwise the
                // recorder is only armed.
                if (paintChanged && undoable)
                {
                    using (var changeTx = ActionHistory.BeginSilent(app, "paint hide on edit"))
                    {
                        changeTx.Attempting();
                    }
                }
                else
                    ShadowRecorder.MaybeArm(app);
            }
            catch (Exception ex)
            {
                NoteDirtyMarkFailure("SheetChange", ex);
            }
            // Runs after the whole handler even if marking failed, so the follow loop still learns
            // of the change.
            try { TraceFollow.OnContentChange(false); } catch { }
        }

        // Excel dropped a change. The event's target was not preserved, so we
        // cannot name the rows: mark the open books dirty ourselves, and their
        // cached lines re-read.
        static void OnEventDropped(Excel.Workbook wb)
        {
            Excel.Workbook[] books;
            if (wb != null)
            {
                books = new[] { wb };
            }
            else
            {
                // Cross-book drop: every open book's lines must re-read.
                SnapshotBuilder.Instance.MarkAllDirty();
                try
                {
                    books = ((Excel.Application)ExcelDnaUtil.Application).Workbooks.Cast<Excel.Workbook>().ToArray();
                }
                catch (Exception ex)
                {
                    OnceLog.Say("Excel events",
                        $"a dropped event names no book and the open books could not be listed " +
                        $"({ex.GetType().Name}: {ex.Message}) - every snapshot re-reads, " +
                        $"sessions are not invalidated (logged once)", true, "dropped: books unlisted");
                    books = Array.Empty<Excel.Workbook>();
                }
            }
            foreach (var w in books)
            {
                try
                {
                    SnapshotBuilder.Instance.MarkAllDirty(w);
                    // Drop the book's kept blocks and its Explorer sessions too.
                    var bookName = w.Name;
                    SheetRead.ForgetBook(w, bookName);
                    ExplorerSession.InvalidateWorkbook(bookName);
                }
                catch (Exception ex)
                {
                    OnceLog.Say("Excel events",
                        $"a book named by a dropped event could not be marked stale " +
                        $"({ex.GetType().Name}: {ex.Message}) - that book alone may answer " +
                        $"from before the event (logged once)", true, "dropped: book unmarked");
                }
            }
            try { TraceFollow.OnContentChange(false); } catch { }
        }

        // The end of a recalculation, whoever drove it.
        static void OnAfterCalculate(object sh)
        {
            try { TraceFollow.OnAfterCalculate(); }
            catch (Exception ex) { Log.Error("AfterCalculate handler failed", ex); }
        }

        // Excel raises SheetCalculate for every recalculated sheet: each marks
        // its own sheet calc-dirty and, unless we wrote it ourselves, forces
        // the book's Explorer sessions to re-read.
        static void OnSheetCalculate(object sh)
        {
            try
            {
                if (sh is Excel.Worksheet ws)
                {
                    var book = (Excel.Workbook)ws.Parent;
                    string bookName = book.Name;
                    SnapshotBuilder.Instance.MarkCalcDirty(book, ws.Name);
                    if (!ShadowRecorder.IsSelfWriting)
                        ExplorerSession.InvalidateWorkbook(bookName, true);
                }
            }
            catch (Exception ex)
            {
                NoteDirtyMarkFailure("SheetCalculate", ex);
            }
            try { TraceFollow.OnContentChange(true); } catch { }
        }

        // The sheets that can point AT `sheet`, as the engine lists them, are
        // marked dirty, and so are the other open books that read from it.
        // Returns the names of those other books.
        static IReadOnlyList<string> MarkInbound(Excel.Workbook wb, string sheet, string why)
        {
            var id = SnapshotBuilder.BookId(wb, false);
            if (id == null) return Array.Empty<string>();
            using var reply = EngineAsk.AskHeld(id, "sheet_inbound",
                new { sheet });
            var same = InboundReply.Read(reply.Root);
            // A refused answer for a sheet the snapshot has never held means nothing the snapshot
            // holds can point at it, so no fallback to marking the whole book is needed.
            if (same.Is(out var sameReply) && !sameReply.Ok && !HostAccepted(wb, sheet))
            {
                // A sheet the SNAPSHOT does not hold was never read through
                // this host, so nothing the snapshot holds can point at it.
                Log.Info($"SheetChange: '{sheet}' is new since the last sync, so nothing " +
                    $"the snapshot holds points at it - only it re-reads");
                return Array.Empty<string>();
            }
            // Other books are marked before the same-book answer is checked, so a refusal below
            // still leaves their marks in place.
            var otherMarked = MarkOtherBooks(id, sheet, same);

            string? refusal = null;
            bool held = false;
            var reading = new List<InboundSheet>();
            if (!same.Is(out var sheets)) refusal = same.Why;
            else if (!sheets.Ok)
                refusal = $"the engine refused ({sheets.Why ?? "no reason given"})";
            else
            {
                held = sheets.Held;
                // Held picks the sheets the engine checked; otherwise the unchecked list stands
                // in, and unread items in whichever list was chosen force a full mark.
                reading = held ? sheets.Sheets : sheets.Unchecked;
                var lost = held ? sheets.SheetsUnread : sheets.UncheckedUnread;
                if (lost.Count > 0)
                    refusal = $"{lost.Count:N0} item(s) of the answer could not be read " +
                        $"(the first: {lost[0]})";
            }
            if (refusal != null)
            {
                Log.Info($"SheetChange: the sheets pointing at '{sheet}' could not be " +
                    $"listed - {refusal}; the whole book re-reads");
                SnapshotBuilder.Instance.MarkAllDirty(wb);
                return otherMarked;
            }
            int marked = 0;
            foreach (var s in reading)
                if (s != null && s.Sheet.Length > 0 && s.Sheet != sheet)
                {
                    SnapshotBuilder.Instance.MarkChanged(wb, s.Sheet,
                        Array.Empty<(int, int, int, int)>());
                    marked++;
                }
            if (!held)
                Log.Info($"SheetChange: the snapshot does not hold '{sheet}', so the " +
                    $"{marked:N0} sheet(s) the engine lists as unchecked for it re-read, " +
                    $"not the whole book");
            else
                Log.Info($"SheetChange: {why} on '{sheet}' - {marked:N0} sheet(s) " +
                    $"reading it here and {otherMarked.Count:N0} other book(s) re-read");
            return otherMarked;
        }

        // The other open books that have a layer read from this one. When the
        // answer cannot be read, every other held book is marked dirty whole.
        static List<string> MarkOtherBooks(string id, string sheet,
            Answer<InboundReply> answer)
        {
            var marked = new List<string>();
            string? refusal;
            InboundReply? reply;
            // Any of the three refusals, unreadable, refused or partly unread, falls back to
            // marking every other held book whole, because missing one reader would leave it
            // stale.
            refusal = !answer.Is(out reply) ? answer.Why
                : !reply.Ok ? $"the engine refused ({reply.Why ?? "no reason given"})"
                : reply.OtherBooksUnread.Count > 0
                    ? $"{reply.OtherBooksUnread.Count:N0} book item(s) could not be read " +
                        $"(the first: {reply.OtherBooksUnread[0]})"
                    : null;
            if (refusal != null)
            {
                // Every open book the snapshot holds may have a layer off this sheet.
                foreach (var bid in SnapshotBuilder.Instance.BookIds)
                    if (bid != id)
                    {
                        var book = XBook.BookOf(bid);
                        if (book == null) continue;
                        SnapshotBuilder.Instance.MarkAllDirty(book);
                        marked.Add(((Excel.Workbook)book).Name);
                    }
                if (marked.Count > 0)
                    Log.Info($"The other books reading '{sheet}' could not be listed - " +
                        $"{refusal}; {marked.Count:N0} other held book(s) re-read in full");
                return marked;
            }
            // With refusal null, answer.Is succeeded, so reply is set.
            foreach (var book in reply!.OtherBooks)
            {
                if (book == null) continue;
                var wb = XBook.BookOf(book.Book);
                if (wb == null) continue;
                foreach (var s in book.Sheets.Concat(book.Unchecked))
                    if (s.Sheet.Length > 0)
                        SnapshotBuilder.Instance.MarkChanged(wb, s.Sheet,
                            Array.Empty<(int, int, int, int)>());
                marked.Add(((Excel.Workbook)wb).Name);
                Log.Info($"'{sheet}' is read from {((Excel.Workbook)wb).Name}; " +
                    $"its {book.Sheets.Count + book.Unchecked.Count:N0} " +
                    $"reading sheet(s) re-read");
            }
            return marked;
        }

        // Sheets that went away: the other books that read from them are
        // marked, so no trace carries a layer that no longer exists.
        static IReadOnlyList<string> MarkReadersElsewhere(Excel.Workbook wb, string id,
            IReadOnlyList<string> sheets)
        {
            var marked = new List<string>();
            foreach (var sheet in sheets)
            {
                try
                {
                    using var answer = EngineAsk.AskHeld(id, "sheet_inbound", new { sheet });
                    marked.AddRange(MarkOtherBooks(id, sheet, InboundReply.Read(answer.Root)));
                }
                catch (Exception ex)
                {
                    NoteDirtyMarkFailure("sync (readers of the gone sheet '" + sheet + "' in other books)", ex);
                }
            }
            return marked;
        }

        // A change covering whole rows or whole columns: rows or columns
        // inserted or deleted. Partial shifts leave the marks alone. An
        // unknown extent counts as whole.
        static bool CoversWholeLines(Excel.Worksheet ws,
            IReadOnlyList<(int r1, int c1, int r2, int c2)> areas)
        {
            if (areas == null) return true;
            // A range starting at column 1 may be whole rows, and one starting at row 1 whole
            // columns; with neither, it is a partial edit and Excel is not asked for the sheet
            // size.
            bool shiftsRows = areas.Any(a => a.c1 == 1), shiftsCols = areas.Any(a => a.r1 == 1);
            if (!shiftsRows && !shiftsCols) return false;
            int sheetCols, sheetRows;
            try
            {
                sheetRows = ws.Rows.Count;
                sheetCols = ws.Columns.Count;
            }
            catch (Exception ex) when (Com.Expected(ex))
            {
                // Treating an unknown size as whole over-marks; the only cost is more re-reading,
                // never a stale answer.
                return true;      // cannot tell: forget, the safe error
            }
            // Example: on a 1048576 × 16384 sheet, rows 5 to 7 inserted give area (5,1,7,16384);
            // c1 is 1 and c2 reaches 16384, so it counts as whole.
            return areas.Any(a => a.c1 == 1 && a.c2 >= sheetCols)
                || areas.Any(a => a.r1 == 1 && a.r2 >= sheetRows);
        }

        // Whether the snapshot holds a sheet of this name for the book.
        static bool HostAccepted(Excel.Workbook wb, string sheet) =>
            SnapshotBuilder.Instance.SheetHashes(wb).Any(h =>
                string.Equals(h.Item1, sheet, StringComparison.OrdinalIgnoreCase));

        // A failed dirty mark can leave a later trace reading a stale sheet, so
        // it is logged, rate-limited.
        static void NoteDirtyMarkFailure(string handler, Exception ex) =>
            DirtyMarkFailures.Failure("dirty mark", ex,
                $"{handler}: marking the snapshot dirty failed - a later trace may read a " +
                $"stale sheet until it re-reads",
                _ => $"{handler}: dirty-marking failed again (last: {ex.GetType().Name}: {ex.Message})");

        static void OnSheetSelectionChange(SheetEvent e)
        {
            var sh = e.Sheet;
            var target = e.Target;
            ClickWatch.NoteSelection();
            SafeDelete.ForgetCloseCommand();
            try { ShadowRecorder.OnSelectionChange(sh, target); }
            catch { }
            try { ShadowRecorder.MaybeArm((Excel.Application)ExcelDnaUtil.Application); }
            catch { }
            try { TraceFollow.OnSelectionChange(); } catch { }
        }

        static void OnSheetActivate(object sh)
        {
            SafeDelete.ForgetCloseCommand();
            Ribbon.RefreshToggles();
            Legend.RefreshIfOpen();
            try { ShadowRecorder.OnSheetActivate(sh); }
            catch { }
            try { TraceFollow.OnActivate(); } catch { }
            CheckNewSheet(sh);
        }

        static void OnWorkbookActivate(Excel.Workbook wb)
        {
            NoteSheetsOnce(wb);          // the new-sheet detector's baseline for this book
            ReapClosedBooks();
            Freshness.OnReturn(wb);      // this book is on screen again
            Ribbon.RefreshToggles();
            Legend.RefreshIfOpen();
            try { ShadowRecorder.OnSheetActivate(wb.ActiveSheet); }
            catch { }
            try { TraceFollow.OnActivate(); } catch { }
        }


        // A workbook this session creates is recorded here, not noted lazily on
        // its first activation.
        static void OnNewWorkbook(Excel.Workbook wb)
        {
            // A new book starts at an empty baseline, so its first real sheet counts as new; the
            // count of 0 is below any real sheet count.
            try { _sheetsSeen[XBook.IdOf(wb)] = (0, new HashSet<string>(StringComparer.OrdinalIgnoreCase)); }
            catch (Exception ex)
            {
                Log.Info("New workbook: its sheets could not be noted - a copied " +
                    "sheet's paint there stays until Remove All: " + ex.Message);
            }
        }

        // Note a book's sheet set the FIRST time it activates this session, so
        // a new book and a book already open at load are both covered.
        static void NoteSheetsOnce(Excel.Workbook wb)
        {
            try
            {
                if (!XBook.IsModelBook(wb)) return;
                var key = XBook.IdOf(wb);
                // A read that failed once is retried on every activation while
                // nothing is recorded for the book.
                if (!_sheetsSeen.ContainsKey(key))
                    _sheetsSeen[key] = SheetsNow(wb);
            }
            catch (Exception ex)
            {
                Log.Info("New sheet check: a book's sheets could not be noted - the " +
                    "first copy there may keep its paint until Remove All: " + ex.Message);
            }
        }

        static (int count, HashSet<string> names) SheetsNow(Excel.Workbook wb)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Excel.Worksheet s in wb.Worksheets) names.Add(s.Name);
            return (wb.Worksheets.Count, names);
        }

        // The books already open at load get their baseline now.
        static void NoteOpenBooks()
        {
            foreach (object book in ((Excel.Application)ExcelDnaUtil.Application).Workbooks)
                NoteSheetsOnce((Excel.Workbook)book);
        }

        // A sheet copied within a workbook arrives highlighted from the source
        // even though no trace was applied to the copy. Hide every paint the new
        // sheet carries — the copy is not traced. Removing a paint never deletes
        // anyone's value.
        static void CheckNewSheet(object sh)
        {
            try
            {
                if (!(sh is Excel.Worksheet ws)) return;
                var wb = (Excel.Workbook)ws.Parent;
                var key = XBook.IdOf(wb);
                string name = ws.Name;
                int count = wb.Worksheets.Count;
                bool tracked = _sheetsSeen.TryGetValue(key, out var seen);
                // A sheet counts as new only if the book is tracked, the count grew and the name
                // is unseen. Example: a baseline of 3 sheets {A,B,C} and an activation with 4
                // sheets on "A (2)" counts as new. A rename keeps the count, so it never counts.
                bool isNew = tracked && count > seen.count && !seen.names.Contains(name);
                // Refresh the baseline only when it can have changed.
                if (!tracked || count != seen.count || isNew)
                    _sheetsSeen[key] = SheetsNow(wb);
                if (!isNew) return;
                // Sheets Safe Delete makes and its stash sheets are copies of ours and keep their
                // paint.
                if (SafeDelete.MakingSheet || StashSheets.IsStash(ws)) return;   // our own copies
                Painting.HideStrays(ws, out bool hid);
                if (hid)
                {
                    using var copyTx = ActionHistory.BeginSilent((Excel.Application)ExcelDnaUtil.Application, "copied paint hidden on a new sheet");
                    copyTx.Attempting();
                }
            }
            catch (Exception ex) { Log.Error("New sheet: the copied-paint check failed - Remove All Colours takes any stray highlight off", ex); }
        }

        // The close event is cancellable, and a handler that throws can keep a
        // book from closing, so every step runs in its own guard and the
        // cleanup itself is DEFERRED (QueueAsMacro).
        static void OnWorkbookBeforeClose(CloseEvent e)
        {
            var wb = e.Book;
            // If an earlier handler already cancelled, the book is not closing, so none of the
            // cleanup below may run.
            if (e.Cancel) return;     // someone else said no: close is no longer imminent
            try
            {
                // Safe Delete may vote the close down and carry it in its own
                // queued continuation.
                if (SafeDelete.OnBeforeClose(wb, ref e.Cancel)) return;
            }
            catch (Exception ex) { Log.Error("Safe Delete: the close hook failed", ex); }
            ExplorerWindow.ReownIfOwnedBy(wb);
            // Drop the book's sessions NOW, not in the deferred sweep — a
            // session left in this book acts on the next workbook's sheets.
            ExplorerSession.InvalidateWorkbook(wb.Name);
            // Excel does not let COM work from inside BeforeClose reach a book that is actually
            // closed yet; queueing runs the sweep after the close completes. A failure to queue is
            // swallowed so the close is never blocked.
            try { ExcelAsyncUtil.QueueAsMacro(ReapClosedBooks); }
            catch { }
            // ...and the overlay windows are swept in a second queued turn.
            try
            {
                ExcelAsyncUtil.QueueAsMacro(new ExcelAction(() =>
                {
                    // The queued turn may run after Teardown, so the flag is checked at run time,
                    // not at queue time.
                    if (!_tornDown) OverlayHost.SweepDeadWindows();
                }));
            }
            catch { }
        }

        // The closed-book sweep: every owner forgets the books Excel no longer
        // has open, and a book id is forgotten once no owner still holds it.
        // A forget is idempotent and a failed one is logged and skipped.
        internal static void ReapClosedBooks()
        {
            if (_tornDown) return;
            // BeginReap and EndReap bracket the sweep in finally, so a throw from Books.Closed
            // cannot leave the reap flag set.
            HeldRefs.BeginReap();
            try
            {
                List<string> open;
                // Despite the variable name, this is the list of closed book ids; on failure it is
                // empty so this sweep forgets nothing, and the ids wait for a later activation.
                try { open = XBook.ClosedIds(); }
                catch (Exception ex)
                {
                    Log.Error("Closed-book cleanup: the closed books could not be listed - " +
                        "their ids wait for the next activation", ex);
                    open = new List<string>();
                }
                var result = Books.Closed(open, ReapFailed);
                foreach (var id in open)
                    if (!result.Contains(id)) XBook.Forget(id);
            }
            finally
            {
                HeldRefs.EndReap();
            }
            // Same close, same undo chain.
            try { ActionHistory.ForgetUnresolvable(); }
            catch (Exception ex) { Log.Error("Closed-book cleanup of the undo history failed", ex); }
        }

        static void OnWorkbookAfterSave(SaveEvent e)
        {
            var wb = e.Book;
            // A failed save changes nothing on disk; stash, paint and names stay as they were.
            if (!e.Success) return;
            try { Painting.OnWorkbookSaved(wb); }
            catch { }
            try { Commands.OnWorkbookSaved(wb); }
            catch { }
            // Safe Delete's stashes do not survive a save.
            try { SafeDelete.OnAfterSave(wb); }
            catch (Exception ex) { Log.Error("Safe Delete: the stash could not be dropped after the save", ex); }
            // Save As: books that READ from this one under their old name must be
            // re-read, and so must everything a trace view asked about that name.
            try { OnBookSavedAs(wb); }
            catch (Exception ex) { Log.Error("Save As: linked books could not be marked", ex); }
        }

        static void OnBookSavedAs(Excel.Workbook wb)
        {
            var previous = XBook.NoteSaved(wb);
            // NoteSaved returns a value only when the name changed, so a plain Save stops here.
            if (!previous.HasValue) return;
            var (oldName, oldFull) = previous.Value;
            string newName = wb.Name;
            string newFull = wb.FullName;
            Log.Info($"Save As: {oldName} is now {newName} - checking the books that link to it");
            ActionHistory.NoteBookRenamed(oldName, newName);   // queued commands that named the old file

            // Every other held book that links to the old or new name re-reads.
            var renamedId = XBook.IdOf(wb);
            SnapshotBuilder.Instance.MarkAllDirty(wb);      // our own name changed too
            foreach (var id in SnapshotBuilder.Instance.BookIds)
            {
                if (id == renamedId) continue;
                var book = XBook.BookOf(id);
                if (book == null) continue;
                if (!LinksTo(book, oldName, oldFull, newName, newFull)) continue;
                SnapshotBuilder.Instance.MarkAllDirty(book);
                ExplorerSession.InvalidateWorkbook(((Excel.Workbook)book).Name);
                Log.Info($"Save As: {((Excel.Workbook)book).Name} linked to {oldName}; it re-reads in full");
            }
        }

        // Reads the book's OWN link table rather than pattern-matching formulas.
        static bool LinksTo(Excel.Workbook book, string oldName, string? oldFull, string newName, string newFull)
        {
            // Excel returns null instead of an empty array when the book has no links; the type
            // test covers that.
            if (!(book.LinkSources(Excel.XlLink.xlExcelLinks) is Array links)) return false;
            foreach (var link in links)
            {
                string full = link?.ToString() ?? "";
                if (string.Equals(full, newFull, StringComparison.OrdinalIgnoreCase)
                    || (oldFull != null && string.Equals(full, oldFull, StringComparison.OrdinalIgnoreCase)))
                    return true;
                var file = XBook.FileName(full);
                // Matching on file name as well catches a link recorded under a different folder
                // than oldFull or newFull.
                if (string.Equals(file, oldName, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(file, newName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        // A module that did not install must SAY so in the log, and is
        // recorded so the wiring report can name every missing module.
        static void NoteFailure(string module, Exception ex)
        {
            _failedModules.Add(module);
            Log.Error(
                $"AutoOpen: {module} did not install — that capability is missing " +
                $"for this session", ex);
        }

        // Each step is its own floor: a failing step marks its capability
        // missing and the next runs.
        static void Hook(string module, Action install)
        {
                    // LoadMark runs after a failed install too, so the timing line lists every
                    // module.
                    try { install(); }
                    catch (Exception ex) { NoteFailure(module, ex); }
            LoadMark(module);
        }

        /// <summary>
        /// Stopwatch ticks are converted to milliseconds with one decimal, e.g. 3,500,000 ticks at
        /// a frequency of 10,000,000 give "350.0".
        /// </summary>
        static string LoadMs(long since, long now) =>
            ((now - since) * 1000.0 / Stopwatch.Frequency)
                .ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);

        // The load milestones. Phase 1 is the add-in's own load (settings,
        // licence, Application, events), phase 2a the native payload, phase 2b
        // the module wiring and phase 3 the shortcuts.
        //
        // A routine's work lines queue here and reach the log in ONE contiguous
        // block (LoadWrite).
        static readonly List<string> _loadLines = new List<string>();
        static readonly List<string> _loadParts = new List<string>();
        static readonly List<string> _failedModules = new List<string>();
        static readonly WorkbookCapabilities Capabilities = new WorkbookCapabilities();
        static readonly RatedLog DirtyMarkFailures = new RatedLog("Snapshot dirty mark");
        static readonly PerBook<(int count, HashSet<string> names)> _sheetsSeen =
            new PerBook<(int count, HashSet<string> names)>("sheets seen");

        static void LoadStart() => _loadMark = _loadPhase = Stopwatch.GetTimestamp();

        // A throw while writing the load lines must not reach Excel.
        static void LoadWrite()
        {
            try { foreach (var line in _loadLines) Log.Info(line); }
            catch { }
            // Cleared even if logging threw, so the next phase does not write these lines again.
            _loadLines.Clear();
        }

        static void LoadMark(string piece)
        {
            long now = Stopwatch.GetTimestamp();
            _loadParts.Add($"{piece} {LoadMs(_loadMark, now)}");
            _loadMark = now;
        }

        static void LoadPhase(string phase)
        {
            long now = Stopwatch.GetTimestamp();
            _loadLines.Add($"AutoOpen timing, phase {phase}: {LoadMs(_loadPhase, now)} ms - " +
                           $"{string.Join(", ", _loadParts)} (ms)");
            _loadParts.Clear();
            // Both clocks restart here, so each phase line times only its own pieces.
            _loadMark = _loadPhase = now;
        }
    }
}
