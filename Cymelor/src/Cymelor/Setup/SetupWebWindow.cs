/*
 * Shows SetupFlow's screens in a WebView2 page served from a virtual host mapped to the unpacked
 * page folder, and carries messages between the page and the flow as JSON. OnLoad creates the
 * browser with its data folder under WebPayload.Root, maps the host to WebPayload.Dir (set by
 * Unpack only when it succeeded) and navigates. OnMessage starts the flow when the page says ready
 * and hands presses and links to it, while the ISetupView methods post screens and notices back.
 * Messages both ways use the one Wire contract. The shared _busy flag, set by RunBusy, drops page
 * input and blocks closing while work runs; Fail keeps the first reason the window could not
 * serve, then closes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Cymelor.Setup
{
    /// <summary>
    /// The setup window: SetupFlow's screens drawn by the setup page in WebView2. The page posts
    /// ready, press{act, passcode} and link; the window posts screen, busy, passcodeError,
    /// focusPasscode and tell.
    /// </summary>
    sealed class SetupWebWindow : Form, ISetupView
    {
        private const string HostName = "cymelor.setup";

        private readonly WebView2 _web = new WebView2 { Dock = DockStyle.Fill };
        private readonly bool _uninstall;
        /// <summary>
        /// True while RunBusy's work runs; OnMessage then drops press and link, and OnFormClosing
        /// refuses to close unless Unavailable is set.
        /// </summary>
        private bool _busy;

        public SetupFlow Flow { get; private set; }
        /// <summary>Set once the page has said ready; from then on the flow may have done work.</summary>
        public bool PageReady { get; private set; }
        /// <summary>Why the window could not serve, or null when it closed normally.</summary>
        public string Unavailable { get; private set; }

        public SetupWebWindow(SetupEngine engine, bool uninstall)
        {
            _uninstall = uninstall;
            Flow = new SetupFlow(engine, this);
            Text = "cymelor setup";
            ClientSize = new Size(560, 420);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(_web);
        }

        /// <summary>Null when a WebView2 runtime is there, else why not.</summary>
        public static string BrowserMissing()
        {
            try
            {
                string v = Probe();
                // An empty or whitespace version string counts as no runtime.
                return string.IsNullOrWhiteSpace(v) ? "no WebView2 runtime is installed" : null;
            }
            catch (Exception e) { return "WebView2 probe failed (" + e.GetType().Name + ": " + e.Message + ")"; }
        }

        /// <summary>The test probe's line: the runtime, where its assembly came from, and the page folder.</summary>
        public static string Loaded()
        {
            // An assembly loaded from bytes, as WebPayload.HookAssemblies does, has an empty
            // Location, hence "embedded".
            string from = typeof(CoreWebView2Environment).Assembly.Location;
            return "WebView2 " + Probe() + " (" + (from.Length > 0 ? from : "embedded") + "), page " + WebPayload.Dir;
        }

        /// <summary>
        /// Because this is not inlined, its reference to the WebView2 assembly is resolved when
        /// Probe itself is compiled. A missing assembly therefore throws inside BrowserMissing's
        /// try, not before it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string Probe() { return CoreWebView2Environment.GetAvailableBrowserVersionString(null, null); }

        /// <summary>
        /// This is async void, so every failure is caught here and routed to Fail rather than
        /// escaping.
        /// </summary>
        protected override async void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            try
            {
                // CoreWebView2 stays null until EnsureCoreWebView2Async completes, so nothing
                // below may run earlier.
                await _web.EnsureCoreWebView2Async(await CoreWebView2Environment.CreateAsync(null, Path.Combine(WebPayload.Root, "WebView2"), null));
                CoreWebView2 cw = _web.CoreWebView2;
                cw.SetVirtualHostNameToFolderMapping(HostName, WebPayload.Dir, CoreWebView2HostResourceAccessKind.Allow);
                cw.WebMessageReceived += OnMessage;
                cw.NavigationCompleted += (s, ev) => { if (!ev.IsSuccess) Fail("the setup page did not load"); };
                cw.ProcessFailed += (s, ev) => Fail("the browser stopped: " + ev.ProcessFailedKind);
                // The handlers are attached before Navigate, so neither the ready message nor a
                // failed navigation can be missed.
                cw.Navigate("https://" + HostName + "/setup.html");
            }
            catch (Exception ex) { Fail(ex.GetType().Name + ": " + ex.Message); }
        }

        // The first reason is kept; Program reads it after the window has closed.
        private void Fail(string why)
        {
            // A later failure, such as ProcessFailed after a failed navigation, does not overwrite
            // the first reason.
            if (Unavailable == null) Unavailable = why;
            _busy = false;
            // With Unavailable now set, OnFormClosing lets this close through even mid-work.
            Close();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing mid-install would cut the work short.
            if (_busy && Unavailable == null) e.Cancel = true;
            // For example, clicking the close box during an install, with _busy true and
            // Unavailable null, is cancelled.
            base.OnFormClosing(e);
        }

        private void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            Wire m;
            // Fields missing from the page's JSON keep their defaults in Wire.
            using (MemoryStream s = new MemoryStream(Encoding.UTF8.GetBytes(e.WebMessageAsJson)))
                m = (Wire)new DataContractJsonSerializer(typeof(Wire)).ReadObject(s);
            // Ready is handled even while busy; every other type is dropped then, and unknown
            // types are ignored.
            if (m.Type == "ready") { PageReady = true; Flow.Start(_uninstall); }
            else if (_busy) return;
            else if (m.Type == "press") Flow.Press(m.Act, m.Passcode);
            else if (m.Type == "link") Flow.Link();
        }

        private void Post(Wire m)
        {
            using (MemoryStream s = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(Wire)).WriteObject(s, m);
                // Needs CoreWebView2, which exists only after OnLoad's setup; the flow posts only
                // once the page is ready.
                _web.CoreWebView2.PostWebMessageAsJson(Encoding.UTF8.GetString(s.ToArray()));
            }
        }

        // ---------- ISetupView ----------

        public void ShowScreen(SetupScreen screen)
        {
            // Danger and PasscodeBox when false, and null fields, are left out of the JSON because
            // of EmitDefaultValue = false.
            Post(new Wire
            {
                Type = "screen", Title = screen.Title, Body = screen.Body, Danger = screen.Danger,
                Buttons = screen.Buttons.Select(b => new WireButton { Act = b.Act, Label = b.Label, Primary = b.Primary }).ToArray(),
                Link = screen.LinkText, PasscodeBox = screen.PasscodeBox
            });
        }

        /// <summary>
        /// The work runs on the thread pool. The await resumes on the window's thread, so done runs
        /// there. An exception from the work goes to done as a value and is not rethrown.
        /// </summary>
        public async void RunBusy(string text, Action work, Action<Exception> done)
        {
            _busy = true;
            Post(new Wire { Type = "busy", Text = text });
            Exception error = null;
            try { await Task.Run(work); }
            catch (Exception e) { error = e; }
            _busy = false;
            // If the window was disposed meanwhile, for example by Fail, done is not called.
            if (!IsDisposed) done(error);
        }

        public void FocusPasscode() { Post(new Wire { Type = "focusPasscode" }); }

        public void PasscodeError(string message) { Post(new Wire { Type = "passcodeError", Text = message }); }

        public void Tell(string title, string text) { Post(new Wire { Type = "tell", Title = title, Text = text }); }

        // ---------- wire form, both ways ----------

        [DataContract]
        private sealed class Wire
        {
            /// <summary>
            /// Type is always written, as "" by default; the other members are omitted when null or
            /// false.
            /// </summary>
            [DataMember(Name = "type")] public string Type = "";
            [DataMember(Name = "title", EmitDefaultValue = false)] public string Title;
            [DataMember(Name = "body", EmitDefaultValue = false)] public string Body;
            [DataMember(Name = "text", EmitDefaultValue = false)] public string Text;
            [DataMember(Name = "danger", EmitDefaultValue = false)] public bool Danger;
            [DataMember(Name = "buttons", EmitDefaultValue = false)] public WireButton[] Buttons;
            [DataMember(Name = "link", EmitDefaultValue = false)] public string Link;
            [DataMember(Name = "passcodeBox", EmitDefaultValue = false)] public bool PasscodeBox;
            [DataMember(Name = "act", EmitDefaultValue = false)] public string Act;
            [DataMember(Name = "passcode", EmitDefaultValue = false)] public string Passcode;
        }

        [DataContract]
        private sealed class WireButton
        {
            /// <summary>
            /// Every button field is always written, including a false Primary.
            /// </summary>
            [DataMember(Name = "act")] public string Act;
            [DataMember(Name = "label")] public string Label;
            [DataMember(Name = "primary")] public bool Primary;
        }
    }
}
