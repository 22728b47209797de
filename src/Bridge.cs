using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Nav = Autodesk.Navisworks.Api;

namespace LanmeTo.Navisworks
{
    // The page ↔ host channel: text messages arriving through the WebView2
    // message channel. The first line names the command, the rest of the
    // message is its payload:
    //
    //   log <token>                    note the token in the add-in's log
    //   hello                          describe the host and the open document
    //   clash-preview                  partition the file's clashes from the page's selection
    //   clash-apply                    create the changes and run them
    //   clash-results                  read the LanmeTo tests and their results
    //   clash-run <one key per line>   run those tests, refresh their results
    //
    // Every handled command answers with one JSON object carrying a "type"
    // the page understands; `log` stays silent. Replies are posted through
    // the sender handed to Attach.
    internal sealed class Bridge : IDisposable
    {
        /// <summary>
        /// Only a short lowercase token (letters, digits, ":._-", at most 64 characters) reaches
        /// the log. Anything else is dropped without a reply, so page text never lands in the log
        /// as free text.
        /// </summary>
        private static readonly Regex LogToken = new Regex(@"^[a-z0-9:._-]{1,64}$");

        private Action<string> _post;
        private Nav.Document _watched;

        // The add-in's assembly version, on the bridge's hello line, so a log
        // shows which build a user ran and not only that LanmeTo ran.
        public static string AddinVersion
        {
            get
            {
                Version v = typeof(Bridge).Assembly.GetName().Version;
                return v == null
                    ? "?"
                    : string.Format(
                        System.Globalization.CultureInfo.InvariantCulture,
                        "{0}.{1}.{2}", v.Major, v.Minor, v.Build);
            }
        }

        // post is the host's sender for messages to the page.
        public void Attach(Action<string> post)
        {
            _post = post;
            // The handler is hooked before the current document is watched. The document open at
            // attach time gets its model watchers too, not only documents activated later.
            Nav.Application.ActiveDocumentChanged += OnActiveDocumentChanged;
            Watch(Nav.Application.ActiveDocument);
        }

        public void Dispose()
        {
            Nav.Application.ActiveDocumentChanged -= OnActiveDocumentChanged;
            // Watch(null) detaches the model and file-name handlers from the last document.
            // Clearing _post afterwards makes any late event post nothing.
            Watch(null);
            _post = null;
        }

        // Models load asynchronously, after the document opens, and can be
        // added or replaced while it is open - watching the collection and the
        // file name tells the page when the panel has something worth asking
        // about. A watcher is removed on teardown, never left watching a
        // closed document.
        private void Watch(Nav.Document doc)
        {
            if (_watched != null)
            {
                // The old document's handlers come off before the swap. Otherwise each switch
                // would add another pair, and a background document would keep posting.
                _watched.Models.CollectionChanged -= OnModelsChanged;
                _watched.FileNameChanged -= OnModelsChanged;
            }
            _watched = doc;
            if (doc != null)
            {
                doc.Models.CollectionChanged += OnModelsChanged;
                doc.FileNameChanged += OnModelsChanged;
            }
        }

        private void OnActiveDocumentChanged(object sender, EventArgs e)
        {
            Watch(Nav.Application.ActiveDocument);
            // The page gets the new document at once. This is "null" when the switch leaves no
            // document or no model.
            Post("{\"type\":\"document\",\"document\":" + DocumentJson() + "}");
        }

        private void OnModelsChanged(object sender, EventArgs e)
        {
            Post("{\"type\":\"document\",\"document\":" + DocumentJson() + "}");
        }

        private void Post(string json)
        {
            try
            {
                // The sender is null before Attach and after Dispose; a reply then is simply
                // dropped.
                if (_post != null)
                {
                    _post(json);
                }
            }
            catch (Exception err)
            {
                // Post runs from host events too, so a failing sender is logged rather than thrown
                // into the host.
                Log.Write("Bridge.Post", err);
            }
        }

        // The host's message handler, already unwrapped to the posted string.
        // Every rule of this protocol stays in Execute, which is static and
        // holds no posting delegate.
        public void Handle(string text)
        {
            string reply = Execute(text);
            if (reply != null)
            {
                Post(reply);
            }
        }

        // A reply here is one JSON object built by hand, strings encoded by
        // Json.Str. Anything a command raises is logged and answered with an
        // error the page can see.
        public static string Execute(string text)
        {
            // The verb is the trimmed first line; the payload is everything after the first '\n',
            // untrimmed. "clash-run\r\nA\nB" gives verb "clash-run" and payload "A\nB". With no
            // newline the payload is empty.
            int newline = text.IndexOf('\n');
            string verb = (newline < 0 ? text : text.Substring(0, newline)).Trim();
            string rest = newline < 0 ? "" : text.Substring(newline + 1);
            try
            {
                switch (verb)
                {
                    case "hello":
                        return HostJson();
                    case "clash-preview":
                        return ClashSync.Run(rest, false);
                    case "clash-apply":
                        return ClashSync.Run(rest, true);
                    case "clash-run":
                        return ClashResults.Run(rest);
                    case "clash-results":
                        return ClashResults.Read();
                    default:
                        // Because the verb is trimmed, a bare "log" has no token and falls through
                        // to the unknown-command error.
                        if (verb.StartsWith("log ", StringComparison.Ordinal))
                        {
                            string token = verb.Substring(4).Trim();
                            if (LogToken.IsMatch(token))
                            {
                                Log.Info("page " + token);
                            }
                            // Null means no reply: a log line is never answered, even when its
                            // token was rejected.
                            return null;
                        }
                        return Json.Error(verb, "Bilinmeyen komut / unknown command: " + verb);
                }
            }
            catch (Exception err)
            {
                Log.Write("Bridge " + verb, err);
                // The exception text goes to the page as the error, and the verb tells it which
                // command failed.
                return Json.Error(verb, err.Message);
            }
        }

        private static string HostJson()
        {
            string nav;
            try
            {
                nav = Nav.Application.Version.RuntimeProductName;
            }
            catch (Exception)
            {
                // A failed product-name lookup still lets hello answer, with a generic name.
                nav = "Navisworks";
            }
            return "{\"type\":\"host\""
                + ",\"navisworks\":" + Json.Str(nav)
                + ",\"addin\":" + Json.Str(AddinVersion)
                + ",\"document\":" + DocumentJson()
                + "}";
        }

        public static string DocumentJson()
        {
            Nav.Document doc = Nav.Application.ActiveDocument;
            // No document and a document without models both read as JSON null.
            if (doc == null || doc.Models.Count == 0)
            {
                return "null";
            }
            List<string> models = new List<string>();
            foreach (Nav.Model m in doc.Models)
            {
                string file;
                try
                {
                    // FileName is preferred; an empty one falls back to SourceFileName, then to
                    // "".
                    file = Path.GetFileName(
                        string.IsNullOrEmpty(m.FileName) ? m.SourceFileName ?? "" : m.FileName);
                }
                catch (ArgumentException)
                {
                    // Path.GetFileName throws on characters illegal in a path. The unshortened
                    // FileName is kept then.
                    file = m.FileName ?? "";
                }
                // The identity the page matches an existing .akproj against -
                // not the file name, which can change while the project stays.
                string name = ClashSync.ModelName(m);
                models.Add("{\"name\":" + Json.Str(name)
                    + ",\"file\":" + Json.Str(string.IsNullOrEmpty(file) ? name : file) + "}");
            }
            return "{\"title\":" + Json.Str(doc.Title)
                + ",\"path\":" + Json.Str(doc.FileName ?? "")
                + ",\"units\":" + Json.Str(doc.Units.ToString())
                + ",\"models\":" + Json.Raw(models)
                + "}";
        }
    }
}
