/*
 * Stand-in for the Edge WebView2 browser's Windows Forms control, which cannot run here. It is a
 * plain control that draws nothing and hands out the stand-in's CoreWebView2.
 */
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2:Control
    {
        public Color DefaultBackgroundColor{get;set;}
        public bool AllowExternalDrop{get;set;}
        public CoreWebView2 CoreWebView2{get;private set;}

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if(CoreWebView2==null)CoreWebView2=new CoreWebView2();
            return Task.CompletedTask;
        }
    }
}
