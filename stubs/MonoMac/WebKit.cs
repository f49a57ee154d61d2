// Stand-in for MonoMac.WebKit (Apple's WebKit): a web view that fetches the page it is asked to load,
// following redirects, and reports the final address; nothing is shown.
using System;
using System.Net;
using MonoMac.AppKit;
using MonoMac.Foundation;

namespace MonoMac.WebKit
{
	public class WebFrameEventArgs : EventArgs
	{
		public WebFrameEventArgs (WebFrame forFrame)
		{
			ForFrame = forFrame;
		}

		public WebFrame ForFrame { get; private set; }
	}

	public class WebView : NSView
	{
		public WebView ()
		{
			MainFrame = new WebFrame (this);
		}

		public WebFrame MainFrame { get; private set; }

		public string MainFrameUrl { get; internal set; }

		public event EventHandler<WebFrameEventArgs> FinishedLoad;

		internal void RaiseFinishedLoad (WebFrame frame)
		{
			EventHandler<WebFrameEventArgs> handler = FinishedLoad;
			if (handler != null)
				handler (this, new WebFrameEventArgs (frame));
		}
	}

	public class WebFrame : NSObject
	{
		readonly WebView webView;

		internal WebFrame (WebView webView)
		{
			this.webView = webView;
		}

		// Loads the page (redirects followed), then the web view's MainFrameUrl is the final address
		// (escaped, as WebKit gives it) and FinishedLoad is raised; on failure the requested address stays.
		public void LoadRequest (NSUrlRequest request)
		{
			string url = request.Url.AbsoluteString;
			try {
				HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create (url);
				webRequest.AllowAutoRedirect = true;
				using (HttpWebResponse response = (HttpWebResponse)webRequest.GetResponse ())
					url = response.ResponseUri.AbsoluteUri;
			} catch (WebException e) {
				if (e.Response != null)
					url = e.Response.ResponseUri.AbsoluteUri;
			} catch (Exception) {
			}
			webView.MainFrameUrl = url;
			webView.RaiseFinishedLoad (this);
		}
	}
}
