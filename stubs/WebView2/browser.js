// Stands in for what a browser gives every page of the drawing view: window, document, timers, console,
// fetch (through the shell's WebResourceRequested handlers) and window.chrome.webview.postMessage.
var window = this;
(function () {
  var listeners = {};
  window.addEventListener = function (type, listener) { (listeners[type] = listeners[type] || []).push(listener); };
  window.removeEventListener = function (type, listener) {
    listeners[type] = (listeners[type] || []).filter(function (l) { return l !== listener; });
  };
  window.__error = function (message) {
    (listeners.error || []).forEach(function (l) { l({ type: 'error', message: message, filename: '', lineno: 0 }); });
  };
  window.__json = function (value) {
    var text = JSON.stringify(value);
    return text === undefined ? 'null' : text;
  };
  window.document = {
    activeElement: null,
    visibilityState: 'visible',
    addEventListener: function () {},
    removeEventListener: function () {}
  };
  window.setTimeout = function (fn, ms) {
    var args = Array.prototype.slice.call(arguments, 2);
    return __shell.later(+ms || 0, function () { fn.apply(window, args); });
  };
  window.clearTimeout = function (id) { if (id) __shell.cancel(id); };
  function line(kind) {
    return function () {
      __shell.log('[drawing view] console.' + kind + ' ' + Array.prototype.map.call(arguments, String).join(' '));
    };
  }
  window.console = { log: line('log'), info: line('info'), warn: line('warn'), error: line('error'), debug: line('debug') };
  window.chrome = { webview: { postMessage: function (message) { __shell.post(window.__json(message)); } } };

  function Headers(lines) {
    var map = {};
    String(lines || '').split('\r\n').forEach(function (l) {
      var at = l.indexOf(':');
      if (at > 0) map[l.slice(0, at).trim().toLowerCase()] = l.slice(at + 1).trim();
    });
    this.get = function (name) { var v = map[String(name).toLowerCase()]; return v === undefined ? null : v; };
    this.has = function (name) { return String(name).toLowerCase() in map; };
  }

  // The body is kept whole: arrayBuffer() hands back the bytes as the host holds them, to be read with
  // __shell.latin1 or sent again as a request body.
  function Response(status, reason, headers, body) {
    this.status = status;
    this.statusText = reason;
    this.ok = status >= 200 && status < 300;
    this.headers = new Headers(headers);
    this.arrayBuffer = function () { return Promise.resolve(body); };
    this.text = function () { return Promise.resolve(body ? __shell.text(body) : ''); };
    this.json = function () { return this.text().then(JSON.parse); };
  }

  window.fetch = function (url, init) {
    init = init || {};
    var headers = init.headers || {};
    var lines = Object.keys(headers).map(function (k) { return k + ': ' + headers[k]; }).join('\r\n');
    return new Promise(function (resolve, reject) {
      __shell.request(String(init.method || 'GET').toUpperCase(), String(url), lines,
        init.body === undefined ? null : init.body,
        function (status, reason, headerLines, body) {
          if (status === 0) reject(new TypeError('Failed to fetch ' + url));
          else resolve(new Response(status, reason, headerLines, body));
        });
    });
  };
})();
