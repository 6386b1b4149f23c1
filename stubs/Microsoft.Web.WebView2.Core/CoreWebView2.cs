/*
 * Stand-in for the Edge WebView2 browser's core types, which cannot run here. It holds only the
 * members that Tiny Companions calls. It draws no page and runs no script: navigation and requests
 * go through the same events as in the browser, and the Page* methods let a test or a try act as
 * the loaded page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2EnvironmentOptions{}

    public class CoreWebView2Environment
    {
        static string loaderFolder;

        public static void SetLoaderDllFolderPath(string folderPath){loaderFolder=folderPath;}

        /// <summary>
        /// The browser executable folder, the options and the runtime are ignored here: once the
        /// loader file exists this always succeeds. The real CreateAsync also needs an installed
        /// WebView2 runtime and throws WebView2RuntimeNotFoundException when none is found.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder,string userDataFolder,CoreWebView2EnvironmentOptions options)
        {
            return Task.Run(()=>
            {
                // Without a set folder the real loader is looked for beside the program.
                string loader=Path.Combine(loaderFolder??AppDomain.CurrentDomain.BaseDirectory,"WebView2Loader.dll");
                if(!File.Exists(loader))throw new DllNotFoundException("Unable to load DLL 'WebView2Loader.dll'.");
                Directory.CreateDirectory(userDataFolder);
                return new CoreWebView2Environment();
            });
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content,int statusCode,string reasonPhrase,string headers)
        {
            return new CoreWebView2WebResourceResponse{Content=content,StatusCode=statusCode,ReasonPhrase=reasonPhrase,Headers=new CoreWebView2HttpHeaders(headers)};
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled{get;set;}
        public bool AreDefaultContextMenusEnabled{get;set;}
        public bool AreBrowserAcceleratorKeysEnabled{get;set;}
        public bool IsStatusBarEnabled{get;set;}
        public bool IsSwipeNavigationEnabled{get;set;}
        public bool IsPasswordAutosaveEnabled{get;set;}
        public bool IsGeneralAutofillEnabled{get;set;}
        public bool AreDefaultScriptDialogsEnabled{get;set;}
    }

    public class CoreWebView2
    {
        readonly List<Regex> filters=new List<Regex>();
        readonly List<string> scripts=new List<string>();

        internal CoreWebView2(){}

        public CoreWebView2Settings Settings{get;}=new CoreWebView2Settings();
        public string Source{get;private set;}="about:blank";
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2ScriptDialogOpeningEventArgs> ScriptDialogOpening;

        public void AddWebResourceRequestedFilter(string uri,CoreWebView2WebResourceContext resourceContext,CoreWebView2WebResourceRequestSourceKinds requestSourceKinds)
        {
            // "*" in a filter stands for any run of characters, as in the browser.
            filters.Add(new Regex("^"+Regex.Escape(uri).Replace(@"\*",".*")+"$",RegexOptions.Singleline));
        }

        // Scripts are kept for the next document but never run, because there is no script engine.
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            scripts.Add(javaScript);
            return Task.FromResult(scripts.Count.ToString());
        }

        /// <summary>
        /// Both events are raised synchronously inside this call, whereas the real Navigate returns
        /// at once and raises them later. A document that no handler answers counts as a failed
        /// navigation with ConnectionAborted, where the browser would fetch it from the network.
        /// </summary>
        public void Navigate(string uri)
        {
            CoreWebView2NavigationStartingEventArgs starting=new CoreWebView2NavigationStartingEventArgs{Uri=uri};
            NavigationStarting?.Invoke(this,starting);
            CoreWebView2WebResourceResponse document=starting.Cancel?null:PageRequest(uri,"GET","");
            bool success=document!=null && document.StatusCode<400;
            if(success)Source=uri;
            NavigationCompleted?.Invoke(this,new CoreWebView2NavigationCompletedEventArgs{IsSuccess=success,WebErrorStatus=starting.Cancel?CoreWebView2WebErrorStatus.OperationCanceled:success?CoreWebView2WebErrorStatus.Unknown:CoreWebView2WebErrorStatus.ConnectionAborted});
        }

        /// <summary>
        /// The page requests an address. Null means no handler answered, so the browser itself
        /// would fetch it.
        /// </summary>
        public CoreWebView2WebResourceResponse PageRequest(string uri,string method,string headers)
        {
            CoreWebView2WebResourceRequestedEventArgs args=new CoreWebView2WebResourceRequestedEventArgs{Request=new CoreWebView2WebResourceRequest{Uri=uri,Method=method,Headers=new CoreWebView2HttpHeaders(headers)}};
            if(filters.Exists(filter=>filter.IsMatch(uri)))WebResourceRequested?.Invoke(this,args);
            return args.Response;
        }

        public void PagePostMessage(string message)
        {
            WebMessageReceived?.Invoke(this,new CoreWebView2WebMessageReceivedEventArgs(Source,message));
        }

        /// <summary>
        /// The page opens a script dialog. The task ends with whether it was accepted, once a
        /// deferral that a handler took is completed.
        /// </summary>
        public Task<bool> PageScriptDialog(CoreWebView2ScriptDialogKind kind,string message)
        {
            // The event is raised whatever AreDefaultScriptDialogsEnabled says; WebView2 raises
            // ScriptDialogOpening only when that setting is false.
            CoreWebView2ScriptDialogOpeningEventArgs args=new CoreWebView2ScriptDialogOpeningEventArgs{Uri=Source,Kind=kind,Message=message};
            ScriptDialogOpening?.Invoke(this,args);
            if(!args.Deferred)args.Result.TrySetResult(args.Accepted);
            return args.Result.Task;
        }

        /// <summary>The page opens a window; true means a handler took it over.</summary>
        public bool PageNewWindow(string uri)
        {
            CoreWebView2NewWindowRequestedEventArgs args=new CoreWebView2NewWindowRequestedEventArgs{Uri=uri};
            NewWindowRequested?.Invoke(this,args);
            return args.Handled;
        }

        public CoreWebView2PermissionState PagePermission()
        {
            CoreWebView2PermissionRequestedEventArgs args=new CoreWebView2PermissionRequestedEventArgs();
            PermissionRequested?.Invoke(this,args);
            return args.State;
        }
    }

    public class CoreWebView2HttpHeaders
    {
        readonly string text;
        internal CoreWebView2HttpHeaders(string text){this.text=text??"";}

        public bool Contains(string name){return GetHeader(name)!=null;}

        public string GetHeader(string name)
        {
            foreach(string line in text.Split(new[]{"\r\n"},StringSplitOptions.RemoveEmptyEntries))
            {
                int colon=line.IndexOf(':');
                if(colon>0 && string.Equals(line.Substring(0,colon).Trim(),name,StringComparison.OrdinalIgnoreCase))return line.Substring(colon+1).Trim();
            }
            return null;
        }
    }

    public class CoreWebView2WebResourceRequest
    {
        public string Uri{get;internal set;}
        public string Method{get;internal set;}
        public CoreWebView2HttpHeaders Headers{get;internal set;}
    }

    public class CoreWebView2WebResourceResponse
    {
        public Stream Content{get;internal set;}
        public int StatusCode{get;internal set;}
        public string ReasonPhrase{get;internal set;}
        public CoreWebView2HttpHeaders Headers{get;internal set;}
    }

    public class CoreWebView2WebResourceRequestedEventArgs:EventArgs
    {
        public CoreWebView2WebResourceRequest Request{get;internal set;}
        public CoreWebView2WebResourceResponse Response{get;set;}
    }

    public class CoreWebView2NavigationStartingEventArgs:EventArgs
    {
        public string Uri{get;internal set;}
        public bool Cancel{get;set;}
    }

    public class CoreWebView2NavigationCompletedEventArgs:EventArgs
    {
        public bool IsSuccess{get;internal set;}
        public CoreWebView2WebErrorStatus WebErrorStatus{get;internal set;}
    }

    public class CoreWebView2NewWindowRequestedEventArgs:EventArgs
    {
        public string Uri{get;internal set;}
        public bool Handled{get;set;}
    }

    public class CoreWebView2PermissionRequestedEventArgs:EventArgs
    {
        public CoreWebView2PermissionState State{get;set;}
    }

    public class CoreWebView2WebMessageReceivedEventArgs:EventArgs
    {
        readonly string message;
        internal CoreWebView2WebMessageReceivedEventArgs(string source,string message){Source=source;this.message=message;}
        public string Source{get;}
        public string TryGetWebMessageAsString(){return message;}
    }

    public class CoreWebView2ScriptDialogOpeningEventArgs:EventArgs
    {
        internal readonly TaskCompletionSource<bool> Result=new TaskCompletionSource<bool>();
        internal bool Deferred,Accepted;
        public string Uri{get;internal set;}
        public CoreWebView2ScriptDialogKind Kind{get;internal set;}
        public string Message{get;internal set;}
        public void Accept(){Accepted=true;}

        public CoreWebView2Deferral GetDeferral()
        {
            Deferred=true;
            return new CoreWebView2Deferral(()=>Result.TrySetResult(Accepted));
        }
    }

    public class CoreWebView2Deferral
    {
        readonly Action complete;
        internal CoreWebView2Deferral(Action complete){this.complete=complete;}
        public void Complete(){complete();}
    }

    public enum CoreWebView2PermissionState{Default,Allow,Deny}
    public enum CoreWebView2WebErrorStatus{Unknown,ConnectionAborted,OperationCanceled}
    public enum CoreWebView2ScriptDialogKind{Alert,Confirm}
    public enum CoreWebView2WebResourceContext{All}
    public enum CoreWebView2WebResourceRequestSourceKinds{All}
}
