// Shared by the add-in's pages: messages to and from the host, a small element builder, the theme,
// and the host's own notices and questions (WebDialog.Alert / Confirm).
var $ = function (id) { return document.getElementById(id); };
var on = {};   // handlers by message type

function send(m) { window.chrome.webview.postMessage(m); }

// el('button', {textContent: 'OK', onclick: f}, [children]) - text children may be strings.
function el(tag, props, kids) {
  var e = document.createElement(tag);
  for (var k in props || {}) {
    if (k === 'style' || k.indexOf('data') === 0) e.setAttribute(k, props[k]);
    else e[k] = props[k];
  }
  (kids || []).forEach(function (c) { if (c != null) e.append(c); });
  return e;
}

function theme(t) { document.documentElement.setAttribute('data-theme', t === 'dark' || t === true ? 'dark' : 'light'); }

// A window over the page; remove() takes it away.
function overlay(kids) {
  var o = el('div', { className: 'overlay' }, [el('div', {}, kids)]);
  document.body.append(o);
  var b = o.querySelector('button, input, textarea, select');
  if (b) b.focus();
  return o;
}

// A notice or question from the host, answered with {type:"hostAnswer", id, ok}.
function ask(m) {
  function answer(ok) { box.remove(); send({ type: 'hostAnswer', id: m.id, ok: ok }); }
  var buttons = m.type === 'hostConfirm'
    ? [el('button', { className: m.destructive ? 'primary bad' : 'primary', textContent: m.verb || 'OK', onclick: function () { answer(true); } }),
       ' ', el('button', { textContent: 'Cancel', onclick: function () { answer(false); } })]
    : [el('button', { className: 'primary', textContent: 'OK', onclick: function () { answer(true); } })];
  var box = overlay([el('b', { textContent: m.title || '' }), el('p', { textContent: m.body || '' }), el('div', {}, buttons)]);
}
on.hostAlert = on.hostConfirm = ask;

window.chrome.webview.addEventListener('message', function (e) {
  var m = e.data;
  var t = m && (m.type || m.view);   // the Explorer's shell settings come untyped, as view "shell"
  if (on[t]) on[t](m);
});

// Called by each page once its handlers are set.
function ready() { send({ type: 'ready' }); }
