// Stand-in for Microsoft.Web.WebView2, used off Windows: the Edge runtime is Windows-only and the real
// control throws under Mono. A browser that draws nothing: the page's HTML and scripts run in AngleSharp.Js,
// and only the members that src/ROptimizer/Program.cs calls are here.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using AngleSharp;
using AngleSharp.Browser;
using AngleSharp.Scripting;
using Jint;
using Jint.Native;
using Jint.Native.Json;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2Environment
    {
        /// <summary>
        /// This stub ignores browserExecutableFolder and starts no browser process. The real
        /// CreateAsync uses that folder to find the Edge runtime it launches.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string userDataFolder)
        {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
    }

    public enum CoreWebView2WebErrorStatus { Unknown }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) => Uri = uri;
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool success) => IsSuccess = success;
        public bool IsSuccess { get; }
        /// <summary>
        /// This stub always reports Unknown, while the real control gives the actual cause of a
        /// failed navigation.
        /// </summary>
        public CoreWebView2WebErrorStatus WebErrorStatus => CoreWebView2WebErrorStatus.Unknown;
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly JsValue message;
        internal CoreWebView2WebMessageReceivedEventArgs(string source, JsValue message) { Source = source; this.message = message; }
        public string Source { get; }
        public string TryGetWebMessageAsString() => message.IsString() ? message.AsString() : throw new ArgumentException("The message is not a string.");
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) => Uri = uri;
        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2
    {
        // What WebView2 itself gives a page: the bridge to the host, and new windows handed to the host.
        private const string Host = "window.chrome={webview:{postMessage:function(m){__postMessage(m)}}};" +
            "window.open=function(u){__newWindow(String(u));return null};" +
            "document.addEventListener('click',function(e){var a=e.target.closest('a[target=_blank]');if(a){e.preventDefault();__newWindow(a.href)}});";
        private readonly Control owner;
        private readonly List<string> documentScripts = new() { Host };
        private readonly JsScriptingService scripts;
        internal readonly IBrowsingContext Context = BrowsingContext.New(Configuration.Default.WithJs().WithEventLoop());

        internal CoreWebView2(Control owner)
        {
            this.owner = owner;
            scripts = Context.GetService<JsScriptingService>()!;
            scripts.External["__postMessage"] = new Action<JsValue>(m => Raise(WebMessageReceived, new(Context.Active!.Url, m)));
            scripts.External["__newWindow"] = new Action<string>(uri => Raise(NewWindowRequested, new(uri)));
        }

        public CoreWebView2Settings Settings { get; } = new();
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;

        private void Raise<T>(EventHandler<T>? handler, T args) => owner.BeginInvoke(new Action(() => handler?.Invoke(this, args)));

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            documentScripts.Add(javaScript);
            return Task.FromResult(documentScripts.Count.ToString());
        }

        public async void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) return;
            bool success;
            // Only local file URIs can load here, because the page is read from disk. Any other
            // URI throws inside this try and completes with IsSuccess false, whereas the real
            // control loads web addresses.
            try
            {
                // The document-created scripts go in front of the page, so that they run before its own.
                var html = string.Concat(documentScripts.Select(script => "<script>" + script + "</script>")) + File.ReadAllText(new Uri(uri).LocalPath);
                await Context.OpenAsync(response => response.Content(html).Address(uri));
                success = true;
            }
            catch (Exception) { success = false; }
            NavigationCompleted?.Invoke(this, new(success));
        }

        internal Task<string> ExecuteScriptAsync(string javaScript) => Context.GetService<IEventLoop>()!.EnqueueAsync(_ =>
        {
            // The result as JSON text, as WebView2 gives it: undefined, for which JSON.stringify has no text, is "null".
            var literal = new JsonSerializer(scripts.GetOrCreateJint(Context.Active!)).Serialize(javaScript);
            var json = (string)scripts.EvaluateScript(Context.Active!, "JSON.stringify(eval(" + literal + "))", "text/javascript", null);
            return json == "undefined" ? "null" : json;
        }, TaskPriority.Normal);
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }
        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        /// <summary>
        /// The environment argument is ignored, and the core is created synchronously, so the
        /// returned task is already complete. The real control initializes asynchronously.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 ??= new(this);
            return Task.CompletedTask;
        }

        public Task<string> ExecuteScriptAsync(string script) => CoreWebView2.ExecuteScriptAsync(script);

        protected override void Dispose(bool disposing)
        {
            if (disposing) CoreWebView2?.Context.Dispose();
            base.Dispose(disposing);
        }
    }
}
