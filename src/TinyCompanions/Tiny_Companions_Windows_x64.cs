/*
 * Runs the game's desktop window and serves its files to an embedded browser. Main makes sure only
 * one copy runs and brings the existing window forward when another copy starts. CreateWindow
 * loads the browser libraries from embedded resources and writes the native loader to disk before
 * any browser type is used. GameWindow hosts the browser and blocks navigation away from the game,
 * pop-ups and permission requests. It also handles fullscreen, confirm dialogs and save messages
 * sent by the page. GameFiles answers every request to the game's address from a bundled zip
 * archive, including byte ranges for audio.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace TinyCompanions
{
    static class Program
    {
        /// <summary>
        /// Holds the embedded resources that Resource and Bytes read: the browser assemblies, the
        /// loader files, desktop.js and game.zip.
        /// </summary>
        static readonly Assembly Bundle = typeof(Program).Assembly;

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            bool first;
            // The named event acts as the single-instance lock. Only the process that created it
            // sees first as true. It is auto-reset, so each signal from a later copy raises the
            // window once.
            using (EventWaitHandle show = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\TinyCompanions.Windows.Activate", out first))
            {
                if (!first)
                {
                    // Signals the running copy and exits without opening a window.
                    show.Set();
                    return;
                }
                try
                {
                    string home=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"TinyCompanions");
                    using(Form window=CreateWindow(home))
                    using(System.Windows.Forms.Timer timer=new System.Windows.Forms.Timer{Interval=500})
                    {
                        // Polls the event every 500 ms on the UI thread, so the window is restored
                        // and activated without any cross-thread call.
                        timer.Tick+=delegate
                        {
                            if(show.WaitOne(0))
                            {
                                if(window.WindowState==FormWindowState.Minimized)window.WindowState=FormWindowState.Normal;
                                window.Activate();
                            }
                        };
                        timer.Start();
                        Application.Run(window);
                    }
                }
                catch(Exception exception)
                {
                    Report(exception);
                }
            }
        }

        internal static Form CreateWindow(string home)
        {
            // The assemblies are read from resources only on first demand, and each is loaded once
            // because Lazy caches the result.
            Lazy<Assembly> core=new Lazy<Assembly>(()=>Assembly.Load(Bytes("Microsoft.Web.WebView2.Core.dll")));
            Lazy<Assembly> forms=new Lazy<Assembly>(()=>Assembly.Load(Bytes("Microsoft.Web.WebView2.WinForms.dll")));
            // This handler must be in place before the runtime needs any WebView2 type, because
            // those assemblies are not on disk to be found.
            AppDomain.CurrentDomain.AssemblyResolve+=(sender,e)=>
            {
                string name=new AssemblyName(e.Name).Name;
                return name=="Microsoft.Web.WebView2.Core"?core.Value:name=="Microsoft.Web.WebView2.WinForms"?forms.Value:null;
            };
            // The loader folder is named after Release.Sdk, so loader files for different browser
            // SDKs never overwrite each other.
            string loaderFolder=Path.Combine(home,"Runtime",Release.Sdk);
            Directory.CreateDirectory(loaderFolder);
            foreach(string file in new[]{"WebView2Loader.dll","LICENSE.txt","NOTICE.txt"})
                EnsureRuntimeFile(loaderFolder,file);
            return OpenGame(home,loaderFolder);
        }

        /// <summary>
        /// NoInlining keeps GameWindow, which references WebView2 types, out of CreateWindow's
        /// compilation, so those types resolve only after the handler above is registered.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static Form OpenGame(string home,string loaderFolder)
        {
            return new GameWindow(home,loaderFolder);
        }

        internal static Stream Resource(string name)
        {
            Stream stream=Bundle.GetManifestResourceStream(name);
            if(stream==null)throw new InvalidDataException("Нет файла "+name);
            return stream;
        }

        /// <summary>
        /// The checked cast throws OverflowException for a resource longer than int.MaxValue bytes
        /// instead of wrapping to a negative count.
        /// </summary>
        internal static byte[] Bytes(string name)
        {
            using(Stream stream=Resource(name))
            using(BinaryReader reader=new BinaryReader(stream))
                return reader.ReadBytes(checked((int)stream.Length));
        }

        static void EnsureRuntimeFile(string directory,string name)
        {
            string path=Path.Combine(directory,name);
            byte[] expected=Bytes(name);
            // The length is compared first, so a file of the wrong size is rewritten without being
            // read in full.
            if(File.Exists(path) && new FileInfo(path).Length==expected.Length && File.ReadAllBytes(path).SequenceEqual(expected))
                return;
            // Writing to a uniquely named temp file and then moving or replacing it means the
            // target path never holds a half-written file.
            string temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
            try
            {
                File.WriteAllBytes(temp,expected);
                if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);
            }
            finally
            {
                // Runs only if the move or replace failed, so no temp file is left behind.
                if(File.Exists(temp))File.Delete(temp);
            }
        }

        /// <summary>
        /// A replaceable hook for startup and load failures. It shows Report's message box unless
        /// reassigned.
        /// </summary>
        internal static Action<Exception> StartupError=Report;

        static void Report(Exception ex)
        {
            MessageBox.Show("Не удалось запустить Tiny Companions. Проверьте, что установлен Microsoft Edge WebView2 Runtime и достаточно свободного места.\n\n"+ex.GetBaseException().Message,"Tiny Companions",MessageBoxButtons.OK,MessageBoxIcon.Error);
        }
    }

    sealed class GameWindow:Form
    {
        readonly string profile;
        readonly WebView2 browser;
        GameFiles files;
        Rectangle windowBounds;
        FormWindowState previousState;
        /// <summary>
        /// Confirm and ChooseExport are delegates so that the dialogs can be replaced. By default
        /// they show a Yes/No box with No preselected and a save dialog.
        /// </summary>
        internal Func<string,bool> Confirm;
        internal Func<string,string> ChooseExport;

        internal GameWindow(string home,string loaderFolder)
        {
            // The loader path has to be set before any CoreWebView2Environment is created, which
            // happens later in OnShown.
            CoreWebView2Environment.SetLoaderDllFolderPath(loaderFolder);
            profile=Path.Combine(home,"Profile");
            Text="Tiny Companions";
            Confirm=message=>MessageBox.Show(this,message,Text,MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)==DialogResult.Yes;
            ChooseExport=PickFile;
            Icon=Icon.ExtractAssociatedIcon(typeof(Program).Assembly.Location);
            BackColor=Color.FromArgb(251,243,227);
            StartPosition=FormStartPosition.CenterScreen;
            AutoScaleMode=AutoScaleMode.None;
            Rectangle work=Screen.PrimaryScreen.WorkingArea;
            float scale;
            // Example at 144 DPI: scale is 1.5, so the preferred size is 1710×1320. On a 1920×1040
            // working area, the width stays 1710 and the height is capped at 1040−24=1016.
            using(Graphics graphics=CreateGraphics())scale=graphics.DpiX/96f;
            MinimumSize=new Size(Math.Min(work.Width,(int)(460*scale)),Math.Min(work.Height,(int)(480*scale)));
            Size=new Size(Math.Min(work.Width-24,(int)(1140*scale)),Math.Min(work.Height-24,(int)(880*scale)));
            browser=new WebView2{Dock=DockStyle.Fill,DefaultBackgroundColor=BackColor};
            Controls.Add(browser);
        }

        /// <summary>
        /// This is async void, so the window can be closed between awaits. Each IsDisposed check
        /// stops work on a disposed form.
        /// </summary>
        protected override async void OnShown(EventArgs args)
        {
            try
            {
                CoreWebView2Environment engine=await CoreWebView2Environment.CreateAsync(null,profile,null);
                if(IsDisposed)return;
                await browser.EnsureCoreWebView2Async(engine);
                if(IsDisposed)return;
                CoreWebView2 web=browser.CoreWebView2;
                web.Settings.AreDevToolsEnabled=false;
                web.Settings.AreDefaultContextMenusEnabled=false;
                web.Settings.AreBrowserAcceleratorKeysEnabled=false;
                web.Settings.IsStatusBarEnabled=false;
                web.Settings.IsSwipeNavigationEnabled=false;
                web.Settings.IsPasswordAutosaveEnabled=false;
                web.Settings.IsGeneralAutofillEnabled=false;
                browser.AllowExternalDrop=false;
                web.Settings.AreDefaultScriptDialogsEnabled=false;
                web.ScriptDialogOpening+=OnDialog;
                web.NewWindowRequested+=(sender,e)=>e.Handled=true;
                // Every navigation except the exact Start address is cancelled, including links
                // inside the game.
                web.NavigationStarting+=(sender,e)=>e.Cancel=e.Uri!=GameFiles.Start;
                web.PermissionRequested+=(sender,e)=>e.State=CoreWebView2PermissionState.Deny;
                files=new GameFiles(engine);
                // The filter "*" sends every request of every kind through files.Respond, not only
                // requests to the game's own address.
                web.AddWebResourceRequestedFilter("*",CoreWebView2WebResourceContext.All,CoreWebView2WebResourceRequestSourceKinds.All);
                web.WebResourceRequested+=files.Respond;
                web.WebMessageReceived+=OnMessage;
                web.NavigationCompleted+=delegate(object s,CoreWebView2NavigationCompletedEventArgs e)
                {
                    // A cancelled navigation is not treated as a load failure. Any other failure
                    // reports the error and closes the window.
                    if(e.IsSuccess)browser.Focus();
                    else if(!IsDisposed && e.WebErrorStatus!=CoreWebView2WebErrorStatus.OperationCanceled)
                    {
                        Program.StartupError(new InvalidOperationException("Ошибка загрузки игры ("+e.WebErrorStatus+")."));
                        Close();
                    }
                };
                // The script is registered before Navigate so that it runs in the game page as
                // soon as its document is created.
                await web.AddScriptToExecuteOnDocumentCreatedAsync(Encoding.UTF8.GetString(Program.Bytes("desktop.js")));
                if(!IsDisposed)web.Navigate(GameFiles.Start);
            }
            catch(Exception ex)
            {
                if(IsDisposed)return;
                Program.StartupError(ex);
                Close();
                return;
            }
            // Reached only when setup succeeds. The failure paths return before it.
            base.OnShown(args);
        }

        void OnMessage(object sender,CoreWebView2WebMessageReceivedEventArgs args)
        {
            // Only messages from the game page are acted on.
            if(args.Source!=GameFiles.Start)return;
            string message=args.TryGetWebMessageAsString();
            // "fullscreen" toggles between the two modes, because a borderless window means
            // fullscreen is on. "windowed" only leaves fullscreen.
            if(message=="fullscreen"){SetFullScreen(FormBorderStyle!=FormBorderStyle.None);return;}
            if(message=="windowed"){SetFullScreen(false);return;}
            // The text after the five-character "save:" prefix is saved as the JSON. BeginInvoke
            // shows the dialog after the message handler has returned.
            if(message.StartsWith("save:",StringComparison.Ordinal))
                BeginInvoke((Action)(()=>SaveProgress(message.Substring(5))));
        }

        void SetFullScreen(bool full)
        {
            // The border style is the only record of fullscreen state, so a request that matches
            // the current state does nothing.
            if(full==(FormBorderStyle==FormBorderStyle.None))return;
            if(full)
            {
                Screen screen=Screen.FromControl(this);
                previousState=WindowState;
                // When the window is maximized or minimized, RestoreBounds gives its normal size,
                // so leaving fullscreen returns to the right rectangle.
                windowBounds=previousState==FormWindowState.Normal?Bounds:RestoreBounds;
                // The state must be Normal before setting Bounds, because a maximized window would
                // not take the new bounds.
                WindowState=FormWindowState.Normal;
                FormBorderStyle=FormBorderStyle.None;
                Bounds=screen.Bounds;
            }
            else
            {
                FormBorderStyle=FormBorderStyle.Sizable;
                Bounds=windowBounds;
                // The bounds are restored first and the saved state is applied last, so a window
                // that was maximized becomes maximized again over its old normal bounds.
                WindowState=previousState;
            }
            browser.Focus();
        }

        void OnDialog(object sender,CoreWebView2ScriptDialogOpeningEventArgs args)
        {
            // Only confirm dialogs from the game page are handled here.
            if(args.Uri!=GameFiles.Start || args.Kind!=CoreWebView2ScriptDialogKind.Confirm)return;
            // The deferral keeps the dialog pending while the message box runs later on the UI
            // thread. The finally block completes it even if Confirm throws.
            CoreWebView2Deferral pending=args.GetDeferral();
            BeginInvoke((Action)(()=>{try{if(Confirm(args.Message))args.Accept();}finally{pending.Complete();}}));
        }

        string PickFile(string fileName)
        {
            using(SaveFileDialog dialog=new SaveFileDialog())
            {
                dialog.Title="Сохранить прохождение Tiny Companions";
                dialog.DefaultExt="json";
                dialog.FileName=fileName;
                dialog.Filter="Сохранение Tiny Companions (*.json)|*.json";
                dialog.RestoreDirectory=true;
                dialog.OverwritePrompt=true;
                return dialog.ShowDialog(this)==DialogResult.OK?dialog.FileName:null;
            }
        }

        void SaveProgress(string json)
        {
            // The suggested name has the form tiny-companions-progress-yyyy-MM-dd_HHmmss.json in
            // local time. A null or empty path means the user cancelled.
            string path=ChooseExport("tiny-companions-progress-"+DateTime.Now.ToString("yyyy-MM-dd_HHmmss")+".json");
            if(string.IsNullOrEmpty(path))return;
            try
            {
                // UTF8Encoding(false) writes the file without a byte-order mark.
                File.WriteAllText(path,json,new UTF8Encoding(false));
            }
            catch(Exception ex)
            {
                MessageBox.Show(this,ex.Message,"Не удалось записать файл",MessageBoxButtons.OK,MessageBoxIcon.Error);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if(disposing)
            {
                // The browser is disposed before the archive because Respond reads from the
                // archive while the browser is still sending requests.
                browser.Dispose();
                if(files!=null){files.Dispose();files=null;}
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Serves the game from the bundled zip under a fixed virtual origin. The archive stays open
    /// until Dispose.
    /// </summary>
    sealed class GameFiles:IDisposable
    {
        internal const string Origin="https://tiny-companions.invalid/";
        internal const string Start="https://tiny-companions.invalid/index.html";
        readonly CoreWebView2Environment engine;
        readonly ZipArchive archive=new ZipArchive(Program.Resource("game.zip"),ZipArchiveMode.Read);

        internal GameFiles(CoreWebView2Environment engine){this.engine=engine;}
        public void Dispose(){archive.Dispose();}

        static string ContentType(string file)
        {
            switch(Path.GetExtension(file).ToLowerInvariant())
            {
                case ".html":return "text/html; charset=utf-8";
                case ".css":return "text/css; charset=utf-8";
                case ".js":return "text/javascript; charset=utf-8";
                case ".svg":return "image/svg+xml";
                case ".webp":return "image/webp";
                case ".png":return "image/png";
                case ".woff2":return "font/woff2";
                case ".mp3":return "audio/mpeg";
                case ".json":return "application/json";
                case ".webmanifest":return "application/manifest+json";
                case ".txt":return "text/plain; charset=utf-8";
                default:return "application/octet-stream";
            }
        }

        internal void Respond(object sender,CoreWebView2WebResourceRequestedEventArgs args)
        {
            CoreWebView2WebResourceRequest request=args.Request;
            // Requests outside the game's origin get 403, except data: and blob: addresses, which
            // are left to the browser.
            if(!request.Uri.StartsWith(Origin,StringComparison.Ordinal))
            {
                if(!request.Uri.StartsWith("data:") && !request.Uri.StartsWith("blob:"))
                    args.Response=engine.CreateWebResourceResponse(null,403,"Forbidden","");
                return;
            }
            string name=Uri.UnescapeDataString(new Uri(request.Uri).AbsolutePath.Substring(1));
            ZipArchiveEntry entry=archive.GetEntry(name);
            if(entry==null || (request.Method!="GET" && request.Method!="HEAD"))
            {
                args.Response=engine.CreateWebResourceResponse(null,404,"Not Found","");
                return;
            }
            // Without a Range header, the whole entry is served: start 0 and end total−1. An empty
            // entry gives end −1 and length 0.
            int total=checked((int)entry.Length),start=0,end=total-1;
            string type=ContentType(name);
            string headers="Content-Type: "+type+"\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\n";
            // Byte ranges are honoured only for mp3 files. For other types the Range header is
            // ignored and the full file is returned with 200.
            bool ranged=type=="audio/mpeg" && request.Headers.Contains("Range");
            if(type=="audio/mpeg")headers+="Accept-Ranges: bytes\r\n";
            if(ranged)
            {
                string range=request.Headers.GetHeader("Range");
                Match match=Regex.Match(range,@"^bytes=(\d+)-(\d*)$");
                // An empty second number keeps end at total−1. With total 1000: "bytes=200-"
                // serves 200–999. "bytes=1000-" and "bytes=5-3" get 416.
                if(!match.Success || !int.TryParse(match.Groups[1].Value,out start) || (match.Groups[2].Length>0 && !int.TryParse(match.Groups[2].Value,out end)) || start>=total || end<start)
                {
                    args.Response=engine.CreateWebResourceResponse(null,416,"Range Not Satisfiable","Content-Range: bytes */"+total);
                    return;
                }
                // Clamps an end past the file. For example, "bytes=900-2000" on 1000 bytes becomes
                // 900–999.
                end=Math.Min(end,total-1);
                headers+="Content-Range: bytes "+start+"-"+end+"/"+total+"\r\n";
            }
            int length=end-start+1;
            headers+="Content-Length: "+length;
            Stream content=null;
            // The whole entry is read into memory, and a read-only view of length bytes starting
            // at start is returned. For HEAD the body stays null, but the headers still carry
            // Content-Length.
            if(request.Method=="GET")
                using(BinaryReader reader=new BinaryReader(entry.Open()))
                    content=new MemoryStream(reader.ReadBytes(total),start,length,false);
            args.Response=engine.CreateWebResourceResponse(content,ranged?206:200,ranged?"Partial Content":"OK",headers);
        }
    }
}
