// Bridge to the VelleLor window: numbered requests over chrome.webview and host events.
(function () {
  var view = window.chrome && window.chrome.webview;
  var count = 0, pending = {}, handlers = {}, started;

  function send(action, payload) {
    return new Promise(function (resolve, reject) {
      if (!view) return reject('Abre esta página desde VelleLor.');
      var request = String(++count);
      pending[request] = { resolve: resolve, reject: reject };
      view.postMessage({ request: request, action: action, payload: payload || {} });
    });
  }

  // Every action but ready waits until the host has answered ready.
  function call(action, payload) {
    return started.then(function () { return send(action, payload); });
  }

  function on(type, fn) {
    (handlers[type] = handlers[type] || []).push(fn);
  }

  if (view) view.addEventListener('message', function (e) {
    var m = e.data;
    if (!m || typeof m !== 'object') return;
    if (m.type) {
      (handlers[m.type] || []).forEach(function (fn) { fn(m); });
      return;
    }
    var p = pending[m.response];
    if (!p) return;
    delete pending[m.response];
    if (m.ok) p.resolve(m.value);
    else p.reject(m.error || 'No se pudo completar la operación.');
  });

  // ready goes out once every script has run, so all handlers are registered by then.
  started = new Promise(function (resolve) {
    if (document.readyState === 'loading') document.addEventListener('DOMContentLoaded', resolve);
    else resolve();
  }).then(function () { return send('ready'); });

  window.Escritorio = { call: call, on: on, ready: started };
})();
