#nullable disable
using System;
using ExcelDna.Integration;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    /// <summary>
    /// Excel switched off around a batch of work (screen updating, alerts, events, and
    /// optionally automatic calculation), and put back when the batch ends - returning means
    /// Excel's setting as it was found, never this class's default. A setting is put back only
    /// if it still reads as this batch left it; otherwise the other change stands.
    /// </summary>
    internal sealed class ExcelQuiet : IDisposable
    {
        private readonly Excel.Application _app;
        private readonly string _label;
        private readonly bool? _screen;
        private readonly bool? _alerts;
        private readonly bool? _events;
        private readonly Excel.XlCalculation? _calc;
        private bool _done;
        private readonly object _active;  // the sheet active when this batch began; null = leave it

        /// <summary>True when Calculation is manual for the batch.</summary>
        internal bool CalcManual { get; }

        // `restoreActiveSheet` puts the sheet the batch began on active again at return.
        internal ExcelQuiet(Excel.Application app, bool screen = true, bool alerts = false,
                            bool events = false, bool manualCalc = false,
                            string label = "cymelor", bool restoreActiveSheet = false)
        {
            _app = app;
            _label = label;
            // The active sheet is captured before anything is switched off; a read that fails
            // leaves _active null and the sheet is then left alone.
            if (restoreActiveSheet)
            {
                try { _active = app.ActiveSheet; }
                catch { }
            }
            if (screen) try
            {
                // The old value is read before writing and stored only after the write succeeds,
                // so Dispose restores only what this batch really changed.
                bool wasOn = app.ScreenUpdating;
                app.ScreenUpdating = false;
                _screen = wasOn;
            }
            catch (Exception ex)
            {
                Log.Info(_label + ": screen updating could not be turned off - " + ex.Message);
            }
            if (alerts) try
            {
                bool wasOn = app.DisplayAlerts;
                app.DisplayAlerts = false;
                _alerts = wasOn;
            }
            catch (Exception ex)
            {
                Log.Info(_label + ": alerts could not be turned off - " + ex.Message);
            }
            if (events) try
            {
                bool wasOn = app.EnableEvents;
                app.EnableEvents = false;
                _events = wasOn;
            }
            catch (Exception ex)
            {
                Log.Info(_label + ": events could not be turned off - " + ex.Message);
            }
            if (manualCalc) try
            {
                Excel.XlCalculation wasAt = app.Calculation;
                // When calculation is already manual, _calc stays null and Dispose leaves
                // calculation as it is, yet CalcManual still reads true.
                if (wasAt != Excel.XlCalculation.xlCalculationManual)
                {
                    app.Calculation = Excel.XlCalculation.xlCalculationManual;
                    _calc = wasAt;
                }
                CalcManual = true;
            }
            catch (Exception ex)
            {
                Log.Info(_label + ": calculation could not be set to manual - values may recalculate between writes: " + ex.Message);
            }
        }

        /// <summary>
        /// Sets calculation to manual and straight back the way it was found.
        /// </summary>
        internal static void RecalculateNow(Excel.Application app, string label, bool events = false)
        {
            // The empty body makes the scope set manual and then restore it at once; the restore
            // to automatic is what makes Excel recalculate.
            using (new ExcelQuiet(app, screen: false, events: events, manualCalc: true, label: label)) { }
        }

        public void Dispose()
        {
            // Dispose may run twice, and the second call does nothing, so no setting is restored
            // twice over a later change.
            if (_done) return;
            _done = true;
            object was = _active;
            if (was is Excel.Worksheet active)
                Restore("active sheet", () =>
                {
                    // Activation happens only when the sheet still has a name, is not already
                    // active and is visible; activating a hidden sheet fails.
                    if (ActionScope.NameOf(active, "").Length > 0
                        && !ReferenceEquals(_app.ActiveSheet, active)
                        && active.Visible == Excel.XlSheetVisibility.xlSheetVisible)
                        active.Activate();
                });
            // Calculation before Events before Alerts before screen updating.
            if (_calc.HasValue)
            {
                Excel.XlCalculation meant = _calc.Value;
                PutBack("calculation",
                    () => _app.Calculation == Excel.XlCalculation.xlCalculationManual,
                    () => _app.Calculation = meant);
            }
            if (_events.HasValue) { bool meant = _events.Value;
                PutBack("events", () => !_app.EnableEvents, () => _app.EnableEvents = meant); }
            if (_alerts.HasValue) { bool meant = _alerts.Value;
                PutBack("alerts", () => !_app.DisplayAlerts, () => _app.DisplayAlerts = meant); }
            if (_screen.HasValue) { bool meant = _screen.Value;
                PutBack("screen updating", () => !_app.ScreenUpdating, () => _app.ScreenUpdating = meant); }
        }

        // Puts a setting back only if it still reads as this batch left it (or cannot be read).
        private void PutBack(string what, Func<bool> stillAsWeSetIt, Action put)
        {
            // If the current value cannot be read, the restore is still tried rather than left
            // off.
            bool asWeSetIt = true;
            try { asWeSetIt = stillAsWeSetIt(); } catch { }
            if (asWeSetIt) Restore(what, put);
            else Log.Info(_label + ": " + what + " was changed by something else while held, so that change stands");
        }

        private void Restore(string what, Action put)
        {
            try { put(); }
            catch (Exception ex)
            {
                Log.Error(_label + ": " + what + " could not be restored", ex);

                // A failed calculation restore also goes on the status bar now and again after the
                // next macro slot, since a book left in manual calculation quietly stops updating
                // values.
                if (what == "calculation" && _calc.HasValue)
                {
                    Excel.Application app = _app;
                    Excel.XlCalculation meant = _calc.Value;
                    string onWall = _label + ": Excel's calculation could not be set back to "
                        + (meant == Excel.XlCalculation.xlCalculationManual ? "manual"
                           : meant == Excel.XlCalculation.xlCalculationSemiautomatic
                           ? "automatic except data tables" : "automatic")
                        + " - set it under Formulas > Calculation Options.";
                    StatusBarSafe.Set(app, onWall);
                    try
                    {
                        ExcelAsyncUtil.QueueAsMacro(() =>
                        {
                            // The repeat message is shown only if calculation is still not what
                            // was meant by the time the macro runs.
                            try { if (app.Calculation != meant) StatusBarSafe.Set(app, onWall); }
                            catch { }
                        });
                    }
                    catch { }
                }
            }
        }
    }
}
