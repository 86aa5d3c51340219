using System.Text.Json;

namespace Allelin;

// Script strings evaluated in the shell's WebView.
internal static class ShellScripts
{
    public const string Functions =
        "JSON.stringify(Object.keys(window.allelin || {}).filter(function (k) { return typeof window.allelin[k] === 'function'; })\n" +
        "  .concat(window.allelin && window.allelin.model && typeof window.allelin.model.reorder === 'function' ? ['model.reorder'] : [])\n" +
        "  .concat((window.allelin && window.allelin.compare ? Object.keys(window.allelin.compare).filter(function (k) { return typeof window.allelin.compare[k] === 'function'; }).map(function (k) { return 'compare.' + k; }) : []))\n" +
        "  .concat((window.allelin && window.allelin.overlayPages ? Object.keys(window.allelin.overlayPages).filter(function (k) { return typeof window.allelin.overlayPages[k] === 'function'; }).map(function (k) { return 'overlayPages.' + k; }) : []))\n" +
        "  .concat((window.allelin && window.allelin.placed ? Object.keys(window.allelin.placed).filter(function (k) { return typeof window.allelin.placed[k] === 'function'; }).map(function (k) { return 'placed.' + k; }) : []))\n" +
        "  .concat(['clientCopy', 'presentation'].reduce(function (out, o) { return out.concat(window.allelin && window.allelin[o] ? Object.keys(window.allelin[o]).filter(function (k) { return typeof window.allelin[o][k] === 'function'; }).map(function (k) { return o + '.' + k; }) : []); }, []))\n" +
        "  .concat(['photos', 'siteItem', 'siteReport'].reduce(function (out, o) { return out.concat(window.allelin && window.allelin[o] ? Object.keys(window.allelin[o]).filter(function (k) { return typeof window.allelin[o][k] === 'function'; }).map(function (k) { return o + '.' + k; }) : []); }, [])))";

    public const string Save =
        "if (document.activeElement && document.activeElement.isContentEditable) document.activeElement.blur();\n" +
        "Promise.resolve(window.allelin.save()).catch(function (e) {\n" +
        "  window.chrome.webview.postMessage({ type: 'shellSaveFailed', text: String(e && e.message || e) });\n" +
        "}); 0";

    public static string DocumentCreated(IReadOnlyDictionary<string, string> keys) =>
        // Forwards page errors to the log, and posts single-character tool keys and digit keys to the host,
        // since the page holds the keyboard while it has focus. Keys with Ctrl, Alt or Meta are left alone.
        "(function () {\n" +
        "  if (!window.chrome || !window.chrome.webview) return;\n" +
        "  function post(m) { try { window.chrome.webview.postMessage(m); } catch (e) {} }\n" +
        "  window.addEventListener('error', function (e) {\n" +
        "    post({ type: 'log', text: 'ERROR ' + (e.message || e) + ' @ ' + (e.filename || '') + ':' + (e.lineno || '') });\n" +
        "  });\n" +
        "  window.addEventListener('unhandledrejection', function (e) {\n" +
        "    var r = e.reason;\n" +
        "    post({ type: 'log', text: 'ERROR unhandled: ' + (r && (r.stack || r.message) || r) });\n" +
        "  });\n" +
        "  var keys = window.__allelinToolKeys = " + JsonSerializer.Serialize(keys) + ";\n" +
        // Capture phase on window, so the key is seen first; text inputs and editable content keep their keys.
        "  window.addEventListener('keydown', function (e) {\n" +
        "    if (e.ctrlKey || e.metaKey || e.altKey || e.repeat || !e.key || e.key.length !== 1) return;\n" +
        "    var t = e.target;\n" +
        "    if (t && (t.isContentEditable || /^(INPUT|TEXTAREA|SELECT)$/.test(t.tagName || ''))) return;\n" +
        "    var tool = keys[(e.shiftKey ? 'shift+' : '') + e.key.toLowerCase()];\n" +
        "    if (!e.shiftKey && e.key >= '1' && e.key <= '9') { post({ type: 'shellDigitKey', digit: +e.key, tool: tool || '' }); return; }\n" +
        "    if (tool) post({ type: 'shellToolKey', tool: tool });\n" +
        "  }, true);\n" +
        "})();";
    public static string ToolKeys(IReadOnlyDictionary<string, string> keys) =>
        // The page's copy of the map, for changes made after this document was loaded. Replaced in place
        // because the keydown handler holds the object, not a variable.
        "(function () {\n" +
        "  var keys = window.__allelinToolKeys; if (!keys) return;\n" +
        "  Object.keys(keys).forEach(function (k) { delete keys[k]; });\n" +
        "  Object.assign(keys," + JsonSerializer.Serialize(keys) + ");\n" +
        "})(); 0";

    // Sets the document name where the page supports it, then opens the url. picture, when given, is passed
    // to allelin.open in place of the recovered flag.
    public static string Open(string url, string name, bool recovered = false, System.Text.Json.Nodes.JsonObject? picture = null) =>
        $"if (typeof window.allelin.setDocumentName === 'function') window.allelin.setDocumentName({Js.Arg(name)});\n" +
        $"Promise.resolve(window.allelin.open({Js.Arg(url)}{(picture != null ? ", " + Js.Arg(picture) : recovered ? ", { recovered: true }" : "")})).catch(function (e) {{\n" +
        "  window.chrome.webview.postMessage({ type: 'shellOpenFailed', text: String(e && e.message || e) });\n" +
        "}); 0";

    // Top/Bottom reorder in the outline: one model.reorder call per id, in reverse order for Bottom.
    public static string Reorder(IReadOnlyList<string> ids, bool toTop)
    {
        var order = toTop ? ids : ids.Reverse();

        return string.Concat(order.Select(id => $"window.allelin.model.reorder({Js.Arg(id)}, {(toTop ? "true" : "false")});")) + " 0";
    }

    // Runs the page function fn and reports a failure back to the host.
    public static string Copy(string fn) =>
        $"{PageLabels.Then(Js.Value(fn))}" +
        $".catch(function (e) {{\n" +
        $"  window.chrome.webview.postMessage({{ type: 'shellCopyFailed', fn: {Js.Arg(fn)}, text: String(e && e.message || e) }});\n" +
        $"}}); 0";
}
