// AldeDor local pages: messages to/from the host (WebView2), window.app and window.rm.util used by CMForm.
var WV = window.chrome && window.chrome.webview;
function $(s) { return document.querySelector(s); }
function post(type, payload) { if (WV) WV.postMessage({ type: type, payload: payload || {} }); }
// e.data is the JSON string the host sent with PostWebMessageAsString
function onMsg(f) {
  if (WV) WV.addEventListener('message', function (e) {
    var d = e.data;
    if (typeof d == 'string') try { d = JSON.parse(d); } catch (x) { return; }
    if (d) f(d);
  });
}
function today() { var d = new Date(); d.setMinutes(d.getMinutes() - d.getTimezoneOffset()); return d.toISOString().slice(0, 10); }
function msgBox() {
  var b = $('#app-msg');
  if (!b) { b = document.createElement('div'); b.id = 'app-msg'; document.body.appendChild(b); }
  return b;
}
window.app = {
  url: 'app-selector.html',
  showBackHome: function (title, html, url, code) {
    var b = msgBox();
    b.innerHTML = '<h2></h2><div></div><p class="code"></p><p><a>アプリ選択画面に戻る</a></p>';
    b.querySelector('h2').textContent = title || '';
    b.querySelector('div').innerHTML = html || '';
    b.querySelector('.code').textContent = code ? 'コード: ' + code : '';
    b.querySelector('a').href = url || window.app.url;
  },
  addMessage: function (html) { var p = document.createElement('p'); p.innerHTML = html; msgBox().appendChild(p); }
};
window.rm = { util: { doModal: function (title, body) {
  var m = document.createElement('div');
  m.className = 'modal';
  m.innerHTML = '<div><h3></h3><p></p><button>OK</button></div>';
  m.querySelector('h3').textContent = title || '';
  m.querySelector('p').textContent = body || '';
  m.querySelector('button').onclick = function () { m.remove(); };
  document.body.appendChild(m);
} } };
