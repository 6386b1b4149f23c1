using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using TinyCompanions;
using Xunit;

// Windows Forms wants one UI thread at a time.
[assembly:CollectionBehavior(DisableTestParallelization=true)]

/// <summary>
/// Every test opens its own window under a fresh Home folder, so profile and runtime files are
/// never shared between tests.
/// </summary>
public class JobTests
{
    // Window states are kept by a window manager, which the bare X server of xvfb-run lacks.
    static JobTests()
    {
        // The window manager is started once for the whole class and is neither awaited nor
        // stopped; the one-second sleep gives it time to start before the first window opens.
        Process.Start(new ProcessStartInfo("openbox"){UseShellExecute=false});
        Thread.Sleep(1000);
    }

    /// <summary>
    /// Only the path is built here; the folder is created by the test or by the program itself.
    /// </summary>
    static string Home(){return Path.Combine(Path.GetTempPath(),"TinyCompanions.Tests",Guid.NewGuid().ToString("N"));}

    // Mono's Windows Forms sends awaited work back to the first UI thread only, so every window
    // of these tests runs on that one thread.
    static readonly BlockingCollection<Action> ui=UiThread();

    /// <summary>
    /// Each queued action runs to its end before the next one starts. An action from Open stays
    /// inside Application.Run until its window closes, so windows from different tests never
    /// overlap on this thread.
    /// </summary>
    static BlockingCollection<Action> UiThread()
    {
        BlockingCollection<Action> queue=new BlockingCollection<Action>();
        // The thread is a background thread, so it does not keep the test process alive once the
        // queue is no longer fed.
        Thread thread=new Thread(()=>{foreach(Action work in queue.GetConsumingEnumerable())work();}){IsBackground=true};
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return queue;
    }

    /// <summary>
    /// Opens the window as Main does and, once its setup has finished (Shown), runs page on the
    /// test thread with the browser acting as the page. Returns what StartupError received.
    /// </summary>
    static Exception Open(string home,Action<GameWindow,CoreWebView2> page)
    {
        Exception failure=null,error=null;
        GameWindow shown=null;
        // This is a static hook. It captures only this window's error because the assembly
        // attribute above runs the tests one at a time.
        Program.StartupError=e=>error=e;
        using(ManualResetEventSlim ready=new ManualResetEventSlim(),closed=new ManualResetEventSlim())
        {
            ui.Add(()=>
            {
                try
                {
                    using(GameWindow window=(GameWindow)Program.CreateWindow(home))
                    {
                        // Shown fires only after the window's setup has finished, so page never
                        // sees a half-built window.
                        window.Shown+=delegate{shown=window;ready.Set();};
                        Application.Run(window);
                    }
                }
                catch(Exception e){failure=e;}
                // Setting ready again after Application.Run returns releases the wait when the
                // window never showed, for example when startup failed or CreateWindow threw. In
                // that case shown stays null and page is skipped.
                ready.Set();
                closed.Set();
            });
            Assert.True(ready.Wait(30000),"the window did not open");
            // The browser is looked up on the window's thread and is taken to be the window's
            // first control. The finally block closes the window even when an assertion in page
            // fails, so Application.Run returns and the shared thread is free for the next test.
            if(shown!=null)
                try{page(shown,On(shown,()=>((WebView2)shown.Controls[0]).CoreWebView2));}
                finally{On(shown,shown.Close);}
            Assert.True(closed.Wait(30000),"the window did not close");
        }
        // Rethrowing through ExceptionDispatchInfo keeps the UI thread's original stack trace in
        // the test failure.
        if(failure!=null)ExceptionDispatchInfo.Capture(failure).Throw();
        return error;
    }

    // The window's work runs on its own thread, which goes back to its message loop in between,
    // as it does for a user.
    static T On<T>(Control window,Func<T> work){return (T)window.Invoke(work);}
    /// <summary>
    /// Invoke blocks the test thread until the window's thread has run the work and returns its
    /// result. Because queued messages run in order, an empty call waits for any work the window
    /// queued before it.
    /// </summary>
    static void On(Control window,Action work){window.Invoke(work);}

    /// <summary>
    /// This must not be given a HEAD response, whose Content is null.
    /// </summary>
    static byte[] Body(CoreWebView2WebResourceResponse response)
    {
        using(MemoryStream copy=new MemoryStream()){response.Content.CopyTo(copy);return copy.ToArray();}
    }

    [Fact]
    public void StartWritesTheRuntimeFilesAndLoadsTheGame()
    {
        // The test expects the runtime files in a folder named after Release.Sdk under
        // home/Runtime.
        string home=Home(),loaderFolder=Path.Combine(home,"Runtime",Release.Sdk);
        Directory.CreateDirectory(loaderFolder);
        byte[] changed=Program.Bytes("NOTICE.txt");
        // Flipping the lowest bit of the first byte leaves NOTICE.txt the same size but different,
        // so startup has to compare contents rather than just check that the file exists.
        changed[0]^=1;
        File.WriteAllBytes(Path.Combine(loaderFolder,"NOTICE.txt"),changed);
        string source=null,title=null;
        Assert.Null(Open(home,(window,web)=>On(window,()=>{source=web.Source;title=window.Text;})));
        Assert.Equal(GameFiles.Start,source);
        Assert.Equal("Tiny Companions",title);
        foreach(string file in new[]{"WebView2Loader.dll","LICENSE.txt","NOTICE.txt"})
            Assert.Equal(Program.Bytes(file),File.ReadAllBytes(Path.Combine(loaderFolder,file)));
        // No temporary files may remain next to the runtime files once startup has finished.
        Assert.Empty(Directory.GetFiles(loaderFolder,"*.tmp"));
    }

    /// <summary>Runs a copy of Main in an AppDomain of its own, as a second process would.</summary>
    public sealed class Copy:MarshalByRefObject
    {
        Thread thread;

        internal static Copy In(string name)
        {
            // The new domain gets this domain's setup, so it loads the same assemblies from the
            // same folder.
            AppDomain domain=AppDomain.CreateDomain(name,null,AppDomain.CurrentDomain.SetupInformation);
            // Copy derives from MarshalByRefObject, so this returns a proxy, and every later call
            // on it runs inside the new domain.
            return (Copy)domain.CreateInstanceAndUnwrap(typeof(Copy).Assembly.FullName,typeof(Copy).FullName);
        }

        public void Start()
        {
            // ExecuteAssembly runs the program's entry point on this STA thread inside the copy's
            // own domain, with its own Application.OpenForms.
            thread=new Thread(()=>AppDomain.CurrentDomain.ExecuteAssembly(typeof(Program).Assembly.Location)){IsBackground=true};
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        /// <summary>
        /// This returns false when Main is still running after the given number of milliseconds.
        /// </summary>
        public bool Ended(int milliseconds){return thread.Join(milliseconds);}
        /// <summary>
        /// Window is the first open form of this domain, so it is valid only once Shown is true.
        /// </summary>
        public bool Shown{get{return Application.OpenForms.Count>0;}}
        Form Window{get{return Application.OpenForms[0];}}

        public FormWindowState State
        {
            get{return On(Window,()=>Window.WindowState);}
            set{On(Window,()=>Window.WindowState=value);}
        }

        public void Close(){On(Window,Window.Close);}
    }

    static bool Until(Func<bool> condition)
    {
        // The condition is tried 100 times, 100 ms apart, which is about ten seconds in all before
        // giving up.
        for(int i=0;i<100;i++)
        {
            if(condition())return true;
            Thread.Sleep(100);
        }
        return false;
    }

    [Fact]
    public void SecondStartRaisesTheFirstWindowAndExits()
    {
        // The variable is process-wide, so both domains share the new data folder, and the old
        // value is restored in the finally block.
        string data=Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // Main keeps its files under the local application data folder, which Mono takes from here.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME",Home());
        Copy first=Copy.In("first"),second=Copy.In("second");
        try
        {
            first.Start();
            Assert.True(Until(()=>first.Shown));
            // The first window is minimised first, so the later return to Normal can only come
            // from the second start.
            first.State=FormWindowState.Minimized;
            Assert.True(Until(()=>first.State==FormWindowState.Minimized));
            // The second copy must end within ten seconds without ever showing a window.
            second.Start();
            Assert.True(second.Ended(10000));
            Assert.False(second.Shown);
            Assert.True(Until(()=>first.State==FormWindowState.Normal));
            first.Close();
            Assert.True(first.Ended(10000));
        }
        finally{Environment.SetEnvironmentVariable("XDG_DATA_HOME",data);}
    }

    [Fact]
    public void StartupFailureIsReportedAndClosesTheWindow()
    {
        string home=Home();
        Directory.CreateDirectory(home);
        // A plain file named Profile in the home folder must make startup fail with an
        // IOException, which goes to StartupError before the window is shown.
        File.WriteAllText(Path.Combine(home,"Profile"),"");
        Assert.IsAssignableFrom<IOException>(Open(home,(window,web)=>Assert.Fail("the window was shown")));
    }

    [Fact]
    public void PageCannotLeaveTheGameOrOpenWindowsOrGetPermissions()
    {
        string source=null;
        bool refused=false;
        CoreWebView2PermissionState permission=CoreWebView2PermissionState.Default;
        Assert.Null(Open(Home(),(window,web)=>On(window,()=>
        {
            // The navigation must be cancelled, so Source still holds the start page afterwards.
            web.Navigate("https://example.com/");
            source=web.Source;
            // True means the window handled the request itself, so no new window was opened.
            refused=web.PageNewWindow("https://example.com/");
            permission=web.PagePermission();
        })));
        Assert.Equal(GameFiles.Start,source);
        Assert.True(refused);
        Assert.Equal(CoreWebView2PermissionState.Deny,permission);
    }

    static CoreWebView2WebResourceResponse Get(Control window,CoreWebView2 web,string uri,string method="GET",string headers="")
    {
        return On(window,()=>web.PageRequest(uri,method,headers));
    }

    [Fact]
    public void GameFilesAreServedFromTheZip()
    {
        Assert.Null(Open(Home(),(window,web)=>
        {
            CoreWebView2WebResourceResponse page=Get(window,web,GameFiles.Start),head=Get(window,web,GameFiles.Start,"HEAD");
            Assert.Equal(200,page.StatusCode);
            Assert.Equal("text/html; charset=utf-8",page.Headers.GetHeader("Content-Type"));
            Assert.Equal("no-store",page.Headers.GetHeader("Cache-Control"));
            Assert.Equal("nosniff",page.Headers.GetHeader("X-Content-Type-Options"));
            Assert.Contains("<title>Tiny Companions</title>",Encoding.UTF8.GetString(Body(page)));
            Assert.Null(head.Content);
            Assert.Equal(page.Headers.GetHeader("Content-Length"),head.Headers.GetHeader("Content-Length"));
            // An unknown file and any method other than GET or HEAD both get 404, while an address
            // outside the game's origin gets 403.
            Assert.Equal(404,Get(window,web,GameFiles.Origin+"missing.js").StatusCode);
            Assert.Equal(404,Get(window,web,GameFiles.Start,"POST").StatusCode);
            Assert.Equal(403,Get(window,web,"https://example.com/").StatusCode);
            // Null means the handler leaves data: and blob: addresses to the browser.
            Assert.Null(Get(window,web,"data:text/plain,hi"));
            Assert.Null(Get(window,web,"blob:"+GameFiles.Origin+"1"));
            // A Range header is ignored for the page: the whole body comes back with 200.
            CoreWebView2WebResourceResponse ignored=Get(window,web,GameFiles.Start,"GET","Range: bytes=2-5");
            Assert.Equal(200,ignored.StatusCode);
            Assert.Equal(page.Headers.GetHeader("Content-Length"),ignored.Headers.GetHeader("Content-Length"));
        }));
    }

    [Fact]
    public void SoundIsServedInByteRanges()
    {
        Assert.Null(Open(Home(),(window,web)=>
        {
            string sound=GameFiles.Origin+"click.mp3";
            // Ranges are inclusive, so bytes=2-5 gives the four bytes at offsets 2 to 5 with
            // status 206.
            CoreWebView2WebResourceResponse whole=Get(window,web,sound),part=Get(window,web,sound,"GET","Range: bytes=2-5");
            byte[] bytes=Body(whole);
            int total=bytes.Length;
            Assert.Equal("audio/mpeg",whole.Headers.GetHeader("Content-Type"));
            Assert.Equal("bytes",whole.Headers.GetHeader("Accept-Ranges"));
            Assert.Equal(206,part.StatusCode);
            Assert.Equal("bytes 2-5/"+total,part.Headers.GetHeader("Content-Range"));
            Assert.Equal(bytes.Skip(2).Take(4),Body(part));
            // An open-ended range runs to the last byte. With a 1000-byte file, bytes=997- gives
            // the Content-Range "bytes 997-999/1000" and the last three bytes.
            CoreWebView2WebResourceResponse tail=Get(window,web,sound,"GET","Range: bytes="+(total-3)+"-");
            Assert.Equal("bytes "+(total-3)+"-"+(total-1)+"/"+total,tail.Headers.GetHeader("Content-Range"));
            Assert.Equal(bytes.Skip(total-3),Body(tail));
            // An end past the file is cut down to the last byte, which gives the same
            // Content-Range as the open-ended request.
            Assert.Equal(tail.Headers.GetHeader("Content-Range"),Get(window,web,sound,"GET","Range: bytes="+(total-3)+"-"+total*2).Headers.GetHeader("Content-Range"));
            CoreWebView2WebResourceResponse past=Get(window,web,sound,"GET","Range: bytes="+total+"-"+total*2);
            Assert.Equal(416,past.StatusCode);
            Assert.Equal("bytes */"+total,past.Headers.GetHeader("Content-Range"));
        }));
    }

    // Waits until the window manager has stopped moving the window, and returns where it stays.
    static Rectangle Steady(Func<Rectangle> bounds)
    {
        // The bounds are read every 300 ms until two reads in a row agree, within Until's
        // ten-second limit.
        Rectangle now=bounds(),last;
        Assert.True(Until(()=>{last=now;Thread.Sleep(300);now=bounds();return now==last;}));
        return now;
    }

    [Fact]
    public void PageTogglesFullscreen()
    {
        Assert.Null(Open(Home(),(window,web)=>
        {
            Func<Rectangle> bounds=()=>On(window,()=>window.Bounds);
            Func<FormBorderStyle> border=()=>On(window,()=>window.FormBorderStyle);
            // The window manager places a new window a moment after it is shown.
            Rectangle screen=On(window,()=>Screen.FromControl(window).Bounds),normal=Steady(bounds);
            // "windowed" while already windowed must change neither the border nor the bounds.
            On(window,()=>web.PagePostMessage("windowed"));
            Assert.Equal(FormBorderStyle.Sizable,border());
            Assert.Equal(normal,bounds());
            // "fullscreen" acts as a toggle: the first message removes the border and fills the
            // screen, and the second restores the border and the earlier bounds.
            On(window,()=>web.PagePostMessage("fullscreen"));
            Assert.Equal(FormBorderStyle.None,border());
            Assert.True(Until(()=>bounds()==screen));
            On(window,()=>web.PagePostMessage("fullscreen"));
            Assert.Equal(FormBorderStyle.Sizable,border());
            Assert.True(Until(()=>bounds()==normal));
            // Mono on 64-bit systems reads only the first atom of the window manager's state, so a
            // maximised window reads as Normal there; its maximised bounds show the state instead.
            On(window,()=>window.WindowState=FormWindowState.Maximized);
            Assert.True(Until(()=>bounds()!=normal));
            Rectangle maximized=Steady(bounds);
            // After fullscreen from a maximised window, "windowed" has to bring back the maximised
            // bounds, not the normal ones.
            On(window,()=>web.PagePostMessage("fullscreen"));
            Assert.True(Until(()=>bounds()==screen));
            On(window,()=>web.PagePostMessage("windowed"));
            Assert.True(Until(()=>bounds()==maximized));
        }));
    }

    [Fact]
    public void ConfirmFromThePageAsksTheUser()
    {
        Assert.Null(Open(Home(),(window,web)=>
        {
            string asked=null;
            Func<CoreWebView2ScriptDialogKind,bool> dialog=kind=>
            {
                // The window defers the dialog and shows its own question from queued work, so the
                // task is still open when this call returns.
                Task<bool> answer=On(window,()=>web.PageScriptDialog(kind,"Start over?"));
                // The dialog is shown by work that the window queued; this call runs after it.
                On(window,()=>{});
                Assert.True(answer.IsCompleted);
                return answer.Result;
            };
            window.Confirm=message=>{asked=message;return true;};
            Assert.True(dialog(CoreWebView2ScriptDialogKind.Confirm));
            Assert.Equal("Start over?",asked);
            asked=null;
            // An alert does not ask the user, and its result is false.
            Assert.False(dialog(CoreWebView2ScriptDialogKind.Alert));
            Assert.Null(asked);
            window.Confirm=message=>false;
            Assert.False(dialog(CoreWebView2ScriptDialogKind.Confirm));
        }));
    }

    [Fact]
    public void SaveMessageWritesTheProgressWhereTheUserChose()
    {
        // The progress file goes to a folder separate from the window's home.
        string folder=Home(),path=Path.Combine(folder,"progress.json"),offered=null;
        Directory.CreateDirectory(folder);
        Assert.Null(Open(Home(),(window,web)=>
        {
            window.ChooseExport=name=>{offered=name;return path;};
            // The text after "save:" must be written as its UTF-8 bytes, unchanged, including
            // non-ASCII characters.
            On(window,()=>web.PagePostMessage("save:{\"имя\":\"Пип\"}"));
            // The save runs from work that the window queued; this call runs after it.
            On(window,()=>{});
            // The offered name carries the date and the time of day, for example
            // tiny-companions-progress-2000-01-31_235959.json.
            Assert.Matches(@"^tiny-companions-progress-\d{4}-\d{2}-\d{2}_\d{6}\.json$",offered);
            Assert.Equal(Encoding.UTF8.GetBytes("{\"имя\":\"Пип\"}"),File.ReadAllBytes(path));
            File.Delete(path);
            offered=null;
            // A null answer stands for the user cancelling: the name is still offered, but nothing
            // is written.
            window.ChooseExport=name=>{offered=name;return null;};
            On(window,()=>web.PagePostMessage("save:{}"));
            On(window,()=>{});
            Assert.NotNull(offered);
            Assert.False(File.Exists(path));
        }));
    }
}
