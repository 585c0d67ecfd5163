/*
 * Turns a scanned folder tree into one standalone HTML page and saves it behind a destination
 * check. Export checks the target, asks the destination guard, writes through Write into a side
 * file and then moves that file into place; Render runs the same Write into memory. Write emits
 * the head, stats and toolbar as text, streams the whole tree as JSON column arrays inside a data
 * script element, and ends with the icon templates and the page script. The page script rebuilds
 * parents from the child-run starts and counts, draws folders a chunk at a time and searches every
 * name. The script's hash goes into the page's content security policy.
 */
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;
using DataRecoveryPro.Core.Diagnostics;
using DataRecoveryPro.Core.Safety;

namespace DataRecoveryPro.Core.Reporting;

/// <summary>
/// The folder tree as one self-contained HTML page: every folder and file that was found.
///
/// The tree travels as column arrays and the page draws each folder a chunk at a time, so a large
/// scan does not freeze the browser. Every name is searchable, not only the ones that are drawn.
/// </summary>
public static class FileTreeHtmlWriter
{
    // Bit values the page reads back out of `f`.
    private const int FlagDirectory = 1;
    /// <summary>
    /// Each value here must equal the number the page script tests, because the script uses plain
    /// literals rather than these names: F[n] &amp; 2 for deleted, &amp; 4096 for an unread
    /// partition, &amp; 128 for lost and found, &amp; 256 for a disk or volume. Flags combines them
    /// per row, so a deleted hidden file carries 2 | 4 = 6.
    /// </summary>
    private const int FlagDeleted = 1 << 1;
    private const int FlagHidden = 1 << 2;
    private const int FlagSystem = 1 << 3;
    private const int FlagCompressed = 1 << 4;
    private const int FlagEncrypted = 1 << 5;
    private const int FlagStreams = 1 << 6;
    private const int FlagLostAndFound = 1 << 7;
    /// <summary>
    /// This one bit is set for both the disk and the volume kind, and the page draws either with
    /// the drive icon.
    /// </summary>
    private const int FlagVolume = 1 << 8;
    private const int FlagReadOnly = 1 << 9;
    private const int FlagSparse = 1 << 10;
    private const int FlagReparse = 1 << 11;
    private const int FlagUnread = 1 << 12;

    // The parts of the page that never change. The script reads the #data block and the icon
    // <template>s - nothing is fetched, imported or run from anywhere else.
    private const string Toolbar = """
<div class="toolbar" role="search">
<input id="q" type="search" placeholder="Search by name" aria-label="Search by name" autocomplete="off" spellcheck="false">
<div class="seg" role="radiogroup" aria-label="Show">
<button type="button" class="on" data-filter="all" role="radio" aria-checked="true">All</button>
<button type="button" data-filter="live" role="radio" aria-checked="false">Live Only</button>
<button type="button" data-filter="deleted" role="radio" aria-checked="false">Deleted Only</button>
<button type="button" data-filter="recoverable" role="radio" aria-checked="false">Recoverable</button>
</div>
<button type="button" id="expand" class="btn">Expand All</button>
<button type="button" id="collapse" class="btn">Collapse All</button>
<span id="status" class="faint" aria-live="polite"></span>
</div>
<main class="table">
<div class="row head" aria-hidden="true"><div class="c-name">Name</div><div class="c-size">Size</div><div class="c-type">Type</div><div class="c-date">Created</div><div class="c-date">Modified</div><div class="c-rec">Record</div></div>
<div id="tree" role="tree" tabindex="0" aria-label="Folders and files"></div>
<div id="results" hidden></div>
<noscript><p class="pad">Turn on scripts in this browser to see the folder tree.</p></noscript>
</main>

""";

    /// <summary>
    /// The page script clones these by id. It uses i-lock for an unread partition whose reason
    /// number is 0 and i-unread for other unread reasons. It uses i-lost for lost and found and
    /// i-drive for a disk or volume; other rows get i-folder or i-file. Because the icons live
    /// inline in the page, nothing has to be fetched, which the default-src 'none' policy would
    /// refuse.
    /// </summary>
    private const string Templates = """
<template id="i-folder"><svg class="ico folder" viewBox="0 0 24 24" aria-hidden="true"><path d="M3 6.5A1.5 1.5 0 0 1 4.5 5h4.6l2 2h8.4A1.5 1.5 0 0 1 21 8.5v9a1.5 1.5 0 0 1-1.5 1.5h-15A1.5 1.5 0 0 1 3 17.5z"/></svg></template>
<template id="i-file"><svg class="ico file" viewBox="0 0 24 24" aria-hidden="true"><path d="M6 3h8l5 5v12a1 1 0 0 1-1 1H6a1 1 0 0 1-1-1V4a1 1 0 0 1 1-1zm7 1.5V9h4.5"/></svg></template>
<template id="i-drive"><svg class="ico vol" viewBox="0 0 24 24" aria-hidden="true"><path fill-rule="evenodd" d="M4 13h16v5a1 1 0 0 1-1 1H5a1 1 0 0 1-1-1zm1.6-7.4A1 1 0 0 1 6.5 5h11a1 1 0 0 1 .9.6L20 12H4zM16.5 15a1 1 0 1 0 0 2 1 1 0 0 0 0-2z"/></svg></template>
<template id="i-lost"><svg class="ico lost" viewBox="0 0 24 24" aria-hidden="true"><path d="M3 6.5A1.5 1.5 0 0 1 4.5 5h4.6l2 2h8.4A1.5 1.5 0 0 1 21 8.5v9a1.5 1.5 0 0 1-1.5 1.5h-15A1.5 1.5 0 0 1 3 17.5zM11 10v4h2v-4zm0 5v2h2v-2z"/></svg></template>
<template id="i-lock"><svg class="ico lost" viewBox="0 0 24 24" aria-hidden="true"><path fill-rule="evenodd" d="M7 10V8a5 5 0 0 1 10 0v2h1a1 1 0 0 1 1 1v9a1 1 0 0 1-1 1H6a1 1 0 0 1-1-1v-9a1 1 0 0 1 1-1zm2 0h6V8a3 3 0 0 0-6 0zm2 4v3h2v-3z"/></svg></template>
<template id="i-unread"><svg class="ico lost" viewBox="0 0 24 24" aria-hidden="true"><path fill-rule="evenodd" d="M4 13h16v5a1 1 0 0 1-1 1H5a1 1 0 0 1-1-1zm1.6-7.4A1 1 0 0 1 6.5 5h11a1 1 0 0 1 .9.6L20 12H4zM11 14v2h2v-2z"/></svg></template>

""";

    // What each recovery status and each unread reason is called. The page carries the number and
    // looks the words up by it.
    internal static readonly string[] RecoveryWords = ["Live", "Recoverable", "Partly Recoverable", "Unknown", "Overwritten"];
    /// <summary>
    /// Indexed by the unread reason's integer value in WriteData, which copies the word into each
    /// partition's entry, so the order has to follow those values. RecoveryWords is sent once as
    /// the words array instead, and the page looks it up as W[V[n]]; index 1 gets the green badge
    /// and index 4 the deleted colour.
    /// </summary>
    internal static readonly string[] UnreadWords = ["Encrypted", "Unsupported", "Damaged"];

    /// <summary>
    /// The dark palette applies when the system prefers dark, unless the root element carries
    /// data-theme=light; data-theme=dark forces it. The page's Theme button flips that attribute.
    /// The print rules hide the toolbar, the theme button, the Show more buttons and the toggles,
    /// so a printout holds only the rows already drawn.
    /// </summary>
    internal const string Css = """
:root{--bg:#f6f7f9;--panel:#fff;--alt:#f0f2f5;--text:#16181d;--muted:#5b6270;--faint:#8a909c;--line:#e3e6eb;--accent:#2563eb;--accent-soft:#e6eefc;--del:#c2410c;--del-soft:#fdeee6;--ok:#15803d;--ok-soft:#e5f6ea;--folder:#d9a521;--hl:#fff3bf;color-scheme:light}
@media (prefers-color-scheme:dark){:root:not([data-theme=light]){--bg:#0f1115;--panel:#171a21;--alt:#1d2129;--text:#e7e9ee;--muted:#a3a9b6;--faint:#737a88;--line:#2a2f39;--accent:#6ea0ff;--accent-soft:#1c2a45;--del:#fb923c;--del-soft:#3a2416;--ok:#4ade80;--ok-soft:#173322;--folder:#e5b53a;--hl:#4a3f12;color-scheme:dark}}
:root[data-theme=dark]{--bg:#0f1115;--panel:#171a21;--alt:#1d2129;--text:#e7e9ee;--muted:#a3a9b6;--faint:#737a88;--line:#2a2f39;--accent:#6ea0ff;--accent-soft:#1c2a45;--del:#fb923c;--del-soft:#3a2416;--ok:#4ade80;--ok-soft:#173322;--folder:#e5b53a;--hl:#4a3f12;color-scheme:dark}
*{box-sizing:border-box}
html,body{margin:0;background:var(--bg);color:var(--text);font:14px/1.45 "Segoe UI",system-ui,-apple-system,Roboto,"Helvetica Neue",Arial,sans-serif}
body{max-width:1500px;margin:0 auto;padding:24px 24px 48px}
h1{font-size:24px;font-weight:650;margin:0 0 4px;word-break:break-word}
.sub{margin:0;color:var(--muted)}.faint{color:var(--faint)}
.top{display:flex;gap:16px;align-items:flex-start;justify-content:space-between;margin-bottom:18px}
.btn{font:inherit;font-size:13px;color:var(--text);background:var(--panel);border:1px solid var(--line);border-radius:6px;padding:6px 12px;cursor:pointer}
.btn:hover{border-color:var(--accent)}.btn.ghost{background:transparent}
.stats{display:grid;grid-template-columns:repeat(auto-fit,minmax(150px,1fr));gap:10px;margin-bottom:14px}
.stat{background:var(--panel);border:1px solid var(--line);border-radius:8px;padding:10px 14px}
.stat .label{display:block;font-size:12px;color:var(--muted);text-transform:uppercase;letter-spacing:.04em}
.stat .value{display:block;font-size:20px;font-weight:650;margin-top:2px}
.stat.warn .value{color:var(--del)}.stat.good .value{color:var(--ok)}
.partial{background:var(--del-soft);border:1px solid var(--line);border-radius:8px;padding:10px 14px;margin-bottom:14px}
.partial ul{margin:6px 0 0;padding-left:20px}
.partial li{margin-bottom:4px}.stat.bad .value{color:var(--del)}
h2.section{font-size:15px;font-weight:650;margin:18px 0 8px}
@media print{.toolbar,#theme{display:none}}
.toolbar{display:flex;flex-wrap:wrap;gap:8px;align-items:center;margin-bottom:10px}
#q{font:inherit;flex:1 1 260px;min-width:200px;padding:7px 12px;border:1px solid var(--line);border-radius:6px;background:var(--panel);color:var(--text)}
#q:focus{outline:2px solid var(--accent);outline-offset:-1px}
.seg{display:inline-flex;background:var(--alt);border-radius:7px;padding:3px}
.seg button{font:inherit;font-size:13px;border:0;background:transparent;color:var(--muted);padding:5px 12px;border-radius:5px;cursor:pointer}
.seg button.on{background:var(--panel);color:var(--text);box-shadow:0 1px 2px rgba(0,0,0,.12)}
.table{background:var(--panel);border:1px solid var(--line);border-radius:8px;overflow:hidden}
.row{display:grid;grid-template-columns:minmax(260px,1fr) 110px 170px 140px 140px 90px;align-items:center;min-height:30px;border-bottom:1px solid var(--line);padding-right:10px}
.row.head{position:sticky;top:0;background:var(--alt);font-size:12px;font-weight:600;color:var(--muted);text-transform:uppercase;letter-spacing:.04em;z-index:1}
.row.head>div{padding-top:6px;padding-bottom:6px}.row.head .c-name{padding-left:12px}
.row:not(.head):hover{background:var(--alt)}
.row.sel{background:var(--accent-soft)!important}.row.flash{background:var(--hl)!important}
.c-name{display:flex;align-items:center;gap:6px;min-width:0;overflow:hidden;white-space:nowrap}
.c-name .nm{overflow:hidden;text-overflow:ellipsis}
.c-size,.c-rec{text-align:right;font-variant-numeric:tabular-nums;color:var(--muted)}
.c-type,.c-date{padding-left:16px;color:var(--muted);overflow:hidden;text-overflow:ellipsis;white-space:nowrap}
.c-date{font-variant-numeric:tabular-nums}
.tog{flex:0 0 18px;width:18px;height:18px;border:0;background:transparent;color:var(--faint);cursor:pointer;padding:0;position:relative}
.tog::before{content:"";position:absolute;left:6px;top:5px;border:4px solid transparent;border-left:5px solid currentColor}
.open>.row .tog::before,.tog.down::before{transform:rotate(90deg);transform-origin:2px 4px;left:5px;top:6px}
.tog.none{visibility:hidden}
.ico{flex:0 0 16px;width:16px;height:16px;fill:var(--faint)}
.ico.folder{fill:var(--folder)}.ico.vol{fill:var(--accent)}.ico.lost{fill:var(--del)}
.ico.file{fill:none;stroke:var(--faint);stroke-width:1.6}
.del .nm{color:var(--del);text-decoration:line-through;text-decoration-thickness:1px}
.badge{font-size:10.5px;font-weight:600;letter-spacing:.03em;border-radius:4px;padding:1px 5px;color:var(--muted);background:var(--alt);flex:0 0 auto}
.badge.b-del{color:var(--del);background:var(--del-soft)}
.badge.b-ok{color:var(--ok);background:var(--ok-soft)}
.cnt{color:var(--faint);font-size:12px;flex:0 0 auto}
.path{display:block;color:var(--faint);font-size:12px;overflow:hidden;text-overflow:ellipsis}
.res .c-name{flex-direction:row}.res .stack{display:flex;flex-direction:column;min-width:0}
.more{display:block;margin:6px auto;font:inherit;font-size:13px;color:var(--accent);background:transparent;border:1px solid var(--line);border-radius:6px;padding:4px 12px;cursor:pointer}
.pad{padding:14px}
@media (max-width:760px){.row{grid-template-columns:minmax(180px,1fr) 90px}.c-type,.c-date,.c-rec{display:none}body{padding:16px}}
@media print{:root{--bg:#fff;--panel:#fff;--alt:#f3f3f3;--text:#000;--muted:#333;--faint:#555;--line:#ccc;color-scheme:light}
body{max-width:none;padding:0}.toolbar,#theme,.more,.tog{display:none}.table{border:0}.row{break-inside:avoid;min-height:22px}
.row.head{position:static}}
""";

    // The page's script. It reads the data block, builds rows a chunk at a time, opens folders on
    // demand, and searches the whole tree with its full path.
    private const string Script = """
(function () {
  'use strict';
  var D = JSON.parse(document.getElementById('data').textContent);
  var N = D.n, F = D.f, S = D.s, M = D.m, C = D.c, R = D.r, T = D.t, K = D.k, L = D.l, FC = D.fc, DC = D.dc, X = D.x, TY = D.types, ST = D.st || {};
  var V = D.v, RC = D.rc, W = D.words, UP = D.up || {};
  var total = N.length, P = new Int32Array(total), i, j;
  P.fill(-1);
  for (i = 0; i < total; i++) for (j = K[i]; j < K[i] + L[i]; j++) P[j] = i;

  var CHUNK = 400, EXPAND_LIMIT = 5000;
  var filter = 'all', expanded = new Set([0]), reveal = -1, lower = null, selected = -1;
  var tree = document.getElementById('tree'), results = document.getElementById('results');
  var status = document.getElementById('status'), q = document.getElementById('q');

  function isDir(n) { return (F[n] & 1) !== 0; }
  function visible(n) {
    if (filter === 'all' || n === 0 || (F[n] & 4096)) return true;
    var del = (F[n] & 2) !== 0;
    if (filter === 'deleted') return del || (isDir(n) && X[n] > 0);
    if (filter === 'recoverable') return isDir(n) ? RC[n] > 0 : del && V[n] === 1;
    return !del;
  }
  function num(v) { return Number(v).toLocaleString(); }
  function size(b) {
    if (b < 1024) return b + ' B';
    var u = ['KB', 'MB', 'GB', 'TB', 'PB'], k = -1;
    do { b /= 1024; k++; } while (b >= 1024 && k < u.length - 1);
    return (b >= 100 ? b.toFixed(0) : b >= 10 ? b.toFixed(1) : b.toFixed(2)) + ' ' + u[k];
  }
  function pad(v) { return v < 10 ? '0' + v : '' + v; }
  function date(s) {
    if (!s) return '';
    var d = new Date(s * 1000);
    return d.getFullYear() + '-' + pad(d.getMonth() + 1) + '-' + pad(d.getDate()) + ' ' + pad(d.getHours()) + ':' + pad(d.getMinutes());
  }
  function el(tag, cls, text) {
    var e = document.createElement(tag);
    if (cls) e.className = cls;
    if (text !== undefined && text !== null) e.textContent = text;
    return e;
  }
  function icon(n) {
    var id = (F[n] & 4096) ? (UP[n] && UP[n][0] === 0 ? 'i-lock' : 'i-unread')
           : (F[n] & 128) ? 'i-lost' : (F[n] & 256) ? 'i-drive' : isDir(n) ? 'i-folder' : 'i-file';
    return document.getElementById(id).content.firstElementChild.cloneNode(true);
  }
  function path(n) {
    var parts = [];
    for (var at = n; at > 0 && parts.length < 4096; at = P[at]) parts.push(N[at]);
    return '\\' + parts.reverse().join('\\');
  }
  function badge(parent, text, title, cls) {
    var b = el('span', 'badge' + (cls ? ' ' + cls : ''), text);
    b.title = title;
    parent.appendChild(b);
  }

  function row(n, depth, inResults) {
    var r = el('div', 'row' + ((F[n] & 2) ? ' del' : '') + (inResults ? ' res' : ''));
    r.setAttribute('data-n', n);
    r.setAttribute('role', 'treeitem');
    r.setAttribute('aria-level', depth + 1);
    r.tabIndex = -1;
    if (n === selected) r.classList.add('sel');

    var name = el('div', 'c-name');
    name.style.paddingLeft = (inResults ? 6 : depth * 18 + 6) + 'px';
    var tog = el('button', 'tog');
    tog.type = 'button';
    tog.tabIndex = -1;
    if (!inResults && isDir(n) && L[n] > 0) {
      tog.setAttribute('aria-label', 'Open or close');
      r.setAttribute('aria-expanded', expanded.has(n) ? 'true' : 'false');
    } else tog.classList.add('none');
    name.appendChild(tog);
    name.appendChild(icon(n));

    var label = el('span', 'nm', N[n]);
    label.title = path(n);
    if (inResults) {
      var stack = el('span', 'stack');
      stack.appendChild(label);
      stack.appendChild(el('span', 'path', path(P[n] < 0 ? 0 : P[n])));
      name.appendChild(stack);
    } else name.appendChild(label);

    if (F[n] & 2) {
      badge(name, 'Deleted', 'Deleted: the record is no longer in use', 'b-del');
      badge(name, W[V[n]], 'Recovery status: ' + W[V[n]] + (isDir(n) ? ' (the best of the deleted entries in it)' : ''), V[n] === 1 ? 'b-ok' : V[n] === 4 ? 'b-del' : '');
    }
    if (F[n] & 4096 && UP[n]) badge(name, UP[n][1], UP[n][2], UP[n][0] === 2 ? 'b-del' : '');
    if (F[n] & 4) badge(name, 'H', 'Hidden');
    if (F[n] & 8) badge(name, 'S', 'System');
    if (F[n] & 512) badge(name, 'R', 'Read-only');
    if (F[n] & 16) badge(name, 'C', 'Compressed');
    if (F[n] & 32) badge(name, 'E', 'Encrypted');
    if (F[n] & 1024) badge(name, 'Sparse', 'Sparse file');
    if (F[n] & 2048) badge(name, 'Link', 'Reparse point: a link, junction or placeholder');
    if (F[n] & 64) badge(name, 'ADS', 'Alternate data streams: ' + (ST[n] || []).join(', '));
    if (isDir(n) && !(F[n] & 4096)) name.appendChild(el('span', 'cnt', num(L[n]) + (L[n] === 1 ? ' item' : ' items')));
    r.appendChild(name);

    var unreadSize = (F[n] & 4096) && UP[n] ? UP[n][3] : 0;
    var s = el('div', 'c-size', unreadSize ? size(unreadSize) : size(S[n]));
    s.title = unreadSize ? num(unreadSize) + ' bytes, not read'
      : num(S[n]) + ' bytes' + (isDir(n) ? '\n' + num(FC[n]) + ' files, ' + num(DC[n]) + ' folders' + (X[n] ? ', ' + num(X[n]) + ' deleted, ' + num(RC[n]) + ' recoverable' : '') : '');
    r.appendChild(s);
    r.appendChild(el('div', 'c-type', TY[T[n]]));
    r.appendChild(el('div', 'c-date', date(C[n])));
    var m = el('div', 'c-date', date(M[n]));
    if (C[n] || M[n]) m.title = 'Created ' + (date(C[n]) || 'unknown') + '\nModified ' + (date(M[n]) || 'unknown');
    r.appendChild(m);
    r.appendChild(el('div', 'c-rec', R[n] >= 0 ? String(R[n]) : ''));
    return r;
  }

  function block(n, depth) {
    var b = el('div', 'node');
    b.appendChild(row(n, depth, false));
    if (isDir(n) && L[n] > 0 && expanded.has(n)) {
      b.classList.add('open');
      var kids = el('div', 'kids');
      kids.setAttribute('role', 'group');
      fill(kids, n, depth + 1, K[n]);
      b.appendChild(kids);
    }
    return b;
  }

  function fill(container, parent, depth, from) {
    var end = K[parent] + L[parent], frag = document.createDocumentFragment(), made = 0, at = from, want = -1;
    for (var t = reveal; t > 0; t = P[t]) if (P[t] === parent) { want = t; break; }
    for (; at < end && (made < CHUNK || want >= at); at++) {
      if (!visible(at)) continue;
      frag.appendChild(block(at, depth));
      made++;
    }
    while (at < end && !visible(at)) at++;
    if (at < end) {
      var left = end - at, more = el('button', 'more', 'Show ' + num(Math.min(CHUNK, left)) + ' more of ' + num(left));
      more.type = 'button';
      more.addEventListener('click', function () { more.remove(); fill(container, parent, depth, at); });
      frag.appendChild(more);
    }
    container.appendChild(frag);
  }

  function render() {
    tree.textContent = '';
    tree.appendChild(block(0, 0));
    reveal = -1;
  }

  function toggle(n, rowEl) {
    if (!isDir(n) || L[n] === 0) return;
    var b = rowEl.parentNode;
    if (expanded.has(n)) {
      expanded.delete(n);
      b.classList.remove('open');
      rowEl.setAttribute('aria-expanded', 'false');
      var k = b.querySelector(':scope > .kids');
      if (k) k.remove();
    } else {
      expanded.add(n);
      b.classList.add('open');
      rowEl.setAttribute('aria-expanded', 'true');
      var kids = el('div', 'kids');
      kids.setAttribute('role', 'group');
      fill(kids, n, Number(rowEl.getAttribute('aria-level')), K[n]);
      b.appendChild(kids);
    }
  }

  function select(rowEl) {
    var old = document.querySelector('.row.sel');
    if (old) old.classList.remove('sel');
    if (!rowEl) return;
    rowEl.classList.add('sel');
    selected = Number(rowEl.getAttribute('data-n'));
    rowEl.focus({ preventScroll: true });
  }

  tree.addEventListener('click', function (e) {
    var r = e.target.closest('.row');
    if (!r) return;
    select(r);
    if (e.target.closest('.tog')) toggle(Number(r.getAttribute('data-n')), r);
  });
  tree.addEventListener('dblclick', function (e) {
    var r = e.target.closest('.row');
    if (r && !e.target.closest('.tog')) toggle(Number(r.getAttribute('data-n')), r);
  });
  tree.addEventListener('keydown', function (e) {
    var r = document.activeElement && document.activeElement.closest ? document.activeElement.closest('#tree .row') : null;
    var rows = Array.prototype.slice.call(tree.querySelectorAll('.row'));
    if (!rows.length) return;
    var at = r ? rows.indexOf(r) : -1, n = r ? Number(r.getAttribute('data-n')) : -1;
    if (e.key === 'ArrowDown') { select(rows[Math.min(rows.length - 1, at + 1)]); e.preventDefault(); }
    else if (e.key === 'ArrowUp') { select(rows[Math.max(0, at - 1)]); e.preventDefault(); }
    else if (r && (e.key === 'ArrowRight' || e.key === 'Enter') && isDir(n) && !expanded.has(n)) { toggle(n, r); e.preventDefault(); }
    else if (r && e.key === 'ArrowLeft') {
      if (expanded.has(n)) toggle(n, r);
      else { var up = tree.querySelector('.row[data-n="' + P[n] + '"]'); if (up) select(up); }
      e.preventDefault();
    }
  });

  // Search: every name, matched anywhere, shown as a list with each match's folder.
  var timer = 0, matches = [];
  function search() {
    var text = q.value.trim().toLowerCase();
    if (!text) {
      results.hidden = true;
      tree.hidden = false;
      status.textContent = '';
      return;
    }
    if (!lower) { lower = new Array(total); for (var a = 0; a < total; a++) lower[a] = N[a].toLowerCase(); }
    matches = [];
    for (var b = 1; b < total; b++) if (visible(b) && lower[b].indexOf(text) >= 0) matches.push(b);
    status.textContent = matches.length === 0 ? 'Nothing matches' : num(matches.length) + (matches.length === 1 ? ' match' : ' matches');
    tree.hidden = true;
    results.hidden = false;
    results.textContent = '';
    showMatches(0);
  }
  function showMatches(from) {
    var frag = document.createDocumentFragment(), to = Math.min(matches.length, from + CHUNK);
    for (var a = from; a < to; a++) frag.appendChild(row(matches[a], 0, true));
    if (to < matches.length) {
      var more = el('button', 'more', 'Show ' + num(Math.min(CHUNK, matches.length - to)) + ' more of ' + num(matches.length - to));
      more.type = 'button';
      more.addEventListener('click', function () { more.remove(); showMatches(to); });
      frag.appendChild(more);
    }
    results.appendChild(frag);
  }
  q.addEventListener('input', function () { clearTimeout(timer); timer = setTimeout(search, 220); });
  q.addEventListener('keydown', function (e) { if (e.key === 'Escape') { q.value = ''; search(); } });

  // A search result opens its folders in the tree and shows it there.
  results.addEventListener('click', function (e) {
    var r = e.target.closest('.row');
    if (!r) return;
    var n = Number(r.getAttribute('data-n'));
    for (var at = P[n]; at >= 0; at = P[at]) expanded.add(at);
    reveal = n;
    selected = n;
    q.value = '';
    results.hidden = true;
    tree.hidden = false;
    status.textContent = '';
    render();
    var shown = tree.querySelector('.row[data-n="' + n + '"]');
    if (shown) {
      shown.scrollIntoView({ block: 'center' });
      shown.classList.add('flash');
      setTimeout(function () { shown.classList.remove('flash'); }, 1600);
      shown.focus({ preventScroll: true });
    }
  });

  document.querySelectorAll('.seg button').forEach(function (b) {
    b.addEventListener('click', function () {
      filter = b.getAttribute('data-filter');
      document.querySelectorAll('.seg button').forEach(function (o) {
        o.classList.toggle('on', o === b);
        o.setAttribute('aria-checked', o === b ? 'true' : 'false');
      });
      render();
      if (q.value.trim()) search();
    });
  });

  // Expand All opens folders level by level until a few thousand rows show: past that a page of a
  // million rows would stop the browser, and Search finds anything faster.
  document.getElementById('expand').addEventListener('click', function () {
    var level = [0], rows = 1;
    expanded = new Set([0]);
    while (level.length && rows < EXPAND_LIMIT) {
      var next = [];
      for (var a = 0; a < level.length && rows < EXPAND_LIMIT; a++) {
        var n = level[a];
        if (!isDir(n) || !L[n] || !visible(n)) continue;
        expanded.add(n);
        rows += Math.min(L[n], CHUNK);
        for (var c = K[n]; c < K[n] + L[n]; c++) if (isDir(c)) next.push(c);
      }
      level = next;
    }
    status.textContent = rows >= EXPAND_LIMIT ? 'Opened as many folders as fit; search to find anything else' : '';
    render();
  });
  document.getElementById('collapse').addEventListener('click', function () {
    expanded = new Set([0]);
    status.textContent = '';
    render();
  });

  document.getElementById('theme').addEventListener('click', function () {
    var root = document.documentElement, now = root.getAttribute('data-theme');
    var dark = now ? now === 'dark' : window.matchMedia('(prefers-color-scheme: dark)').matches;
    root.setAttribute('data-theme', dark ? 'light' : 'dark');
  });

  render();
})();
""";

    // The one string that ships, and the one the integrity policy below is computed from, so the
    // two cannot be edited apart.
    internal static readonly string PageScript = Script.ReplaceLineEndings("\n");

    // Only the inline script whose hash is PageScript's may run, so no browser runs a copy that has
    // been changed; besides it only inline styles and data: images are let through.
    internal static readonly string SecurityPolicy =
        "default-src 'none'; script-src 'sha256-"
        + Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(PageScript)))
        + "'; style-src 'unsafe-inline'; img-src data:; base-uri 'none'; form-action 'none'";

    /// <summary>
    /// Options for the data block's Utf8JsonWriter. Allowing all Unicode ranges writes non-ASCII
    /// names as they are instead of as backslash-u escapes, which keeps a large tree smaller. The
    /// JavaScript encoder still escapes HTML-sensitive characters such as &lt; and &amp;, so a file
    /// name containing &lt;/script&gt; cannot close the data element early. There is no
    /// indentation, since only the script reads the block.
    /// </summary>
    static readonly JsonWriterOptions JsonOptions = new()
    {
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
        Indented = false,
    };

    /// <summary>
    /// The tree as one self-contained HTML page, for a source given by its disk number, saved only
    /// where the destination guard allows.
    /// </summary>
    public static DestinationCheck Export(FileTree tree, string filePath, int sourceDiskNumber,
        DestinationGuard? guard = null, DateTime? listed = null)
        => Export(tree, filePath, RecoverySource.Disk(sourceDiskNumber), guard, listed);

    /// <summary>
    /// The tree as one self-contained HTML page, saved only where the destination guard allows for
    /// the chosen source. The page is written beside the target first and moved into place once it
    /// is whole.
    /// </summary>
    public static DestinationCheck Export(FileTree tree, string filePath, RecoverySource source,
        DestinationGuard? guard = null, DateTime? listed = null, ReportPreamble? preamble = null,
        CancellationToken cancellation = default)
    {
        // A missing tree or source is a caller error and throws. An empty path is an ordinary
        // answer, returned as a blocked check.
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(tree);
        if (string.IsNullOrWhiteSpace(filePath))
        {
            // The caller gets a blocked verdict with a headline and a detail instead of an
            // exception, and nothing is logged or written.
            return new DestinationCheck(DestinationVerdict.Blocked, "Choose where to save the page.",
                "No file has been chosen yet.");
        }

        // The path is resolved against the current directory, so the guard and the log see the
        // real destination rather than a relative name.
        var path = Path.GetFullPath(filePath);
        // The guard is asked about the folder that will hold the file. A path with no parent, such
        // as a drive root, falls back to the path itself.
        var guardedVolume = Path.GetDirectoryName(path) ?? path;
        // With no guard supplied, a default DestinationGuard is made. The check says whether
        // writing there is allowed for this source, and the same check is returned on success.
        var check = (guard ?? new DestinationGuard()).Check(guardedVolume, source);
        if (check.IsBlocked)
        {
            // A refusal writes nothing and creates no side file. It is logged with the guard's
            // headline and handed back to the caller.
            AuditLog.Warning("tree", $"Folder tree export to '{path}' refused: {check.Headline}");
            return check;
        }

        // The folder is created only after the guard allows it; the call does nothing if the
        // folder already exists.
        Directory.CreateDirectory(guardedVolume);
        // The page is written under this side name, so any existing file at the target stays
        // intact until the new page is complete.
        var temporary = path + ".partial";
        try
        {
            // FileShare.None keeps other processes out of the half-written page, and the 64 KB
            // buffer batches the many small JSON writes. The using block closes the stream before
            // the move below.
            using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None,
                       bufferSize: 64 * 1024))
            {
                // Cancellation surfaces from Write as an OperationCanceledException and lands in
                // the catch below like any other failure.
                Write(tree, stream, listed, preamble, cancellation);
            }

            // Once the side file is whole, this replaces any earlier page at the target in one
            // call.
            File.Move(temporary, path, overwrite: true);
        }
        catch
        {
            // Removes the side file on any failure, including a cancelled write or a failed move.
            // Errors while deleting are ignored, so the original exception is the one rethrown.
            try { File.Delete(temporary); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            throw;
        }

        // Logged only after the move has succeeded. The counts come from the root node's totals.
        AuditLog.Info("tree", $"Folder tree of {tree.Root.Name} saved to '{path}' " +
                              $"({tree.Root.FileCount:N0} files, {tree.Root.FolderCount:N0} folders).");
        return check;
    }

    /// <summary>The page as text, for copying and for tests.</summary>
    public static string Render(FileTree tree, DateTime? listed = null, ReportPreamble? preamble = null)
    {
        // Runs the same Write as Export, but into memory, with no guard and no way to cancel.
        using var buffer = new MemoryStream();
        Write(tree, buffer, listed, preamble);
        // GetBuffer exposes the stream's internal array without copying it. That array can be
        // longer than what was written, so only Length bytes are decoded.
        return Encoding.UTF8.GetString(buffer.GetBuffer(), 0, (int)buffer.Length);
    }

    /// <summary>
    /// Writes the full page as UTF-8 to the caller's stream, which it flushes but leaves open. The
    /// fixed head and summary are built as one string first. The tree data is then streamed
    /// straight to the stream, so the largest part never exists as a single string. The templates
    /// and script close the page and must stay last, because the inline script runs as soon as it
    /// is parsed and looks up elements that come before it.
    /// </summary>
    public static void Write(FileTree tree, Stream output, DateTime? listed = null,
        ReportPreamble? preamble = null, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(tree);
        ArgumentNullException.ThrowIfNull(output);
        var root = tree.Root;
        // With no time given, the current local time is used. The page shows it after 'Listed', or
        // after 'Scanned' when a preamble is given.
        var when = listed ?? DateTime.Now;

        // The starting capacity is sized for the head, the CSS and the stats, which are small next
        // to the streamed data.
        var html = new StringBuilder(16 * 1024);
        // The policy meta is placed ahead of the style and both script elements, since a meta
        // policy governs only content that follows it.
        html.Append("""
<!doctype html>
<html lang="en">
<head>
<meta charset="utf-8">

""")
            .Append("<meta http-equiv=\"Content-Security-Policy\" content=\"").Append(SecurityPolicy)
            .Append("\">\n")
            .Append("<meta name=\"referrer\" content=\"no-referrer\">\n")
            .Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n")
            .Append("<meta name=\"color-scheme\" content=\"light dark\">\n")
            .Append("<title>").Append(Html(preamble?.Title ?? "Folder Tree · " + root.Name)).Append("</title>\n")
            .Append("<style>").Append(Css).Append("</style>\n</head>\n<body>\n");

        // A preamble replaces the title and the summary line; without one, the root's name and the
        // Summary line are used. Every piece of text passes through Html, which repairs lone
        // surrogates and escapes markup characters.
        html.Append("<header class=\"top\">\n<div class=\"heading\">\n<h1>").Append(Html(preamble?.Title ?? root.Name)).Append("</h1>\n")
            .Append("<p class=\"sub\">").Append(Html(preamble?.Summary ?? Summary(tree))).Append("</p>\n")
            .Append("<p class=\"sub faint\">")
            .Append(preamble is null ? "Listed " : "Scanned ")
            .Append(Html(when.ToString("d MMMM yyyy, HH:mm", CultureInfo.InvariantCulture))).Append("</p>\n")
            .Append("</div>\n<button type=\"button\" id=\"theme\" class=\"btn ghost\" title=\"Light or dark\" aria-label=\"Switch between light and dark\">Theme</button>\n</header>\n");

        // With a preamble, the stats, warnings and section heading come from the caller. The
        // branch below fills the stats from the tree instead, and exactly one of the two runs.
        if (preamble is not null)
        {
            html.Append("<section class=\"stats\" aria-label=\"Scan\">\n");
            foreach (var stat in preamble.Stats)
            {
                Stat(html, stat.Label, stat.Value, stat.Tone, stat.Title);
            }
            html.Append("</section>\n");

            // The warnings block is left out entirely when there are no warnings.
            if (preamble.Warnings.Count > 0)
            {
                html.Append("<section class=\"partial warnings\" role=\"note\" aria-label=\"Warnings\">\n")
                    .Append("<strong>Before Relying On This List</strong>\n<ul>\n");
                foreach (var warning in preamble.Warnings)
                {
                    html.Append("<li>").Append(Html(warning)).Append("</li>\n");
                }
                html.Append("</ul>\n</section>\n");
            }
            html.Append("<h2 class=\"section\">Folder Tree</h2>\n");
        }

        // Totals come from the root node and use invariant digit grouping, so the page reads the
        // same on any machine; for example, 12345 files shows as 12,345.
        if (preamble is null)
        {
            html.Append("<section class=\"stats\" aria-label=\"Totals\">\n");
            Stat(html, "Files", root.FileCount.ToString("N0", CultureInfo.InvariantCulture), null);
            Stat(html, "Folders", root.FolderCount.ToString("N0", CultureInfo.InvariantCulture), null);
            Stat(html, "Deleted", root.DeletedCount.ToString("N0", CultureInfo.InvariantCulture), "warn");
            Stat(html, "Recoverable", root.RecoverableCount.ToString("N0", CultureInfo.InvariantCulture), "good",
                "Deleted files whose content nothing has overwritten, as far as the file system's records tell");
            Stat(html, "Total Size", DestinationGuard.FormatBytes(root.TotalSize), null,
                root.TotalSize.ToString("N0", CultureInfo.InvariantCulture) + " bytes");
            // The lost-and-found tile appears only when the tree counted orphans.
            if (tree.Orphans > 0)
            {
                Stat(html, "Lost And Found", tree.Orphans.ToString("N0", CultureInfo.InvariantCulture), null);
            }
            html.Append("</section>\n");
        }

        // The partitions this tree could not read are already listed as their own folders, each
        // carrying its reason and size, so only the reasons that concern the whole listing are
        // repeated here.
        var shown = ShownPartialReasons(tree);
        // This block is shown only when a reason about the whole listing remains after
        // ShownPartialReasons drops the per-partition line.
        if (shown.Count > 0)
        {
            html.Append("<section class=\"partial\" role=\"note\" aria-label=\"Partial tree\">\n")
                .Append("<strong>This tree is incomplete.</strong>\n<ul>\n");
            foreach (var reason in shown)
            {
                html.Append("<li>").Append(Html(reason)).Append("</li>\n");
            }
            html.Append("</ul>\n</section>\n");
        }

        // The toolbar and the empty tree container come before the data and the script, because
        // the script looks them up by id as soon as it runs.
        html.Append(Toolbar);

        // The data sits in a script element of type application/json. The browser does not run it,
        // so the policy does not block it; the page reads its textContent and parses it.
        html.Append("<script type=\"application/json\" id=\"data\">");
        // Everything so far goes out as one UTF-8 write before the JSON writer starts on the same
        // stream, which keeps the bytes in order.
        WriteText(output, html.ToString());
        WriteData(tree, output, cancellation);
        // The script element must contain exactly PageScript, with nothing added inside the tags.
        // Otherwise its hash no longer matches the policy and the browser refuses to run it.
        WriteText(output, "</script>\n" + Templates + "<script>" + PageScript + "</script>\n</body>\n</html>\n");
        // Flushes the caller's stream; closing it is left to whoever opened it.
        output.Flush();
    }

    /// <summary>
    /// Builds one stat tile. The tone becomes an extra class such as warn or good, which the CSS
    /// colours, and a title becomes a tooltip. HtmlEncode also escapes double quotes, so a title
    /// cannot end its attribute early.
    /// </summary>
    static void Stat(StringBuilder html, string label, string value, string? tone, string? title = null)
    {
        html.Append("<div class=\"stat").Append(tone is null ? "" : " " + tone).Append('"');
        if (title is not null)
        {
            html.Append(" title=\"").Append(Html(title)).Append('"');
        }
        html.Append("><span class=\"label\">").Append(Html(label))
            .Append("</span><span class=\"value\">").Append(Html(value)).Append("</span></div>\n");
    }

    /// <summary>
    /// The tree's partial reasons without the line saying some partitions could not be read: each
    /// unread partition is already a folder in the tree, carrying its reason and size.
    /// </summary>
    internal static List<string> ShownPartialReasons(FileTree tree)
        => [.. tree.PartialReasons.Where(r => r != "Some partitions on this disk could not be read. They are listed with the reason, but their files are not.")];

    /// <summary>
    /// Builds the line under the heading, joined with middle dots: the file system, file and folder
    /// counts, deleted and recoverable counts only when above zero, the total size, and
    /// 'incomplete' when a whole-listing reason remains. With 1,200 files, 80 folders and nothing
    /// deleted, it reads as the file system name, '1,200 files', '80 folders' and the size.
    /// </summary>
    static string Summary(FileTree tree)
    {
        var root = tree.Root;
        var parts = new List<string> { tree.FileSystem };
        parts.Add(root.FileCount.ToString("N0", CultureInfo.InvariantCulture) + " files");
        parts.Add(root.FolderCount.ToString("N0", CultureInfo.InvariantCulture) + " folders");
        if (root.DeletedCount > 0)
        {
            parts.Add(root.DeletedCount.ToString("N0", CultureInfo.InvariantCulture) + " deleted");
        }
        if (root.RecoverableCount > 0)
        {
            parts.Add(root.RecoverableCount.ToString("N0", CultureInfo.InvariantCulture) + " recoverable");
        }
        parts.Add(DestinationGuard.FormatBytes(root.TotalSize));
        if (ShownPartialReasons(tree).Count > 0)
        {
            parts.Add("incomplete");
        }
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// The whole tree, each value as its own column array rather than one record per row. The rows
    /// go out parent before child, which is the order the page walks them in.
    /// </summary>
    static void WriteData(FileTree tree, Stream output, CancellationToken cancellation = default)
    {
        // Writes one JSON object whose arrays each hold one entry per row, in the breadth-first
        // order built below, so index i means the same node in every array. The page derives each
        // row's parent from k and l: for every row i, rows k[i] to k[i]+l[i]-1 get i as their
        // parent, and the root keeps -1.
        var root = tree.Root;

        // Breadth first, so the children of each node sit in one run of rows; `k` holds the row
        // where that run starts for every node, and the page rebuilds the parents from it.
        var all = new List<FileTreeNode> { root };
        // block[i] is the index in all where node i's children begin. For a root with children A
        // and B, where A holds C, all becomes root, A, B, C and block is 1, 3, 4, 4, with child
        // counts 2, 1, 0, 0.
        var block = new List<int>();
        // The loop runs over a list that grows as it goes, which makes the walk breadth first.
        // Each node's children are appended as one contiguous run.
        for (var i = 0; i < all.Count; i++)
        {
            // Checks for Stop once every 16,384 nodes, starting with the root, rather than on
            // every node.
            if ((i & 0x3fff) == 0)
            {
                cancellation.ThrowIfCancellationRequested();
            }

            block.Add(all.Count);
            all.AddRange(all[i].Children);
        }

        // Type names are interned. Each row stores a small index into the types array, assigned in
        // the order the names are first seen, instead of repeating the name.
        var types = new List<string>();
        var typeIndex = new Dictionary<string, int>(StringComparer.Ordinal);

        // The writer goes straight to the output stream and is flushed in slices by FlushNow and
        // once at the end. Disposing it does not close the stream.
        using var json = new Utf8JsonWriter(output, JsonOptions);
        json.WriteStartObject();

        json.WriteStartArray("n");
        foreach (var n in all)
        {
            // Names pass through Clean before writing, so a lone surrogate half from the disk
            // cannot fail the writer.
            json.WriteStringValue(Clean(n.Name));
            FlushNow(json, cancellation);
        }
        json.WriteEndArray();

        // Flags packs each node's attributes into the bit values the page tests; see the flag
        // constants.
        Column(json, "f", all, Flags, cancellation);
        // The size column is the node's TotalSize. For a folder, the page's tooltip also shows fc,
        // dc, x and rc.
        Column(json, "s", all, n => n.TotalSize, cancellation);
        // Times are written as Unix seconds, or 0 when unknown; the page leaves the cell blank for
        // 0.
        Column(json, "m", all, n => Unix(n.Modified), cancellation);
        Column(json, "c", all, n => Unix(n.Created), cancellation);
        // The page prints the record number only when it is zero or more, so a negative value
        // shows an empty cell.
        Column(json, "r", all, n => n.RecordNumber, cancellation);
        // The types list is filled while this column is written, so the types array must be
        // written after it; written earlier, it would go out empty.
        Column(json, "t", all, n =>
        {
            var name = n.TypeName;
            if (!typeIndex.TryGetValue(name, out var index))
            {
                index = types.Count;
                types.Add(name);
                typeIndex[name] = index;
            }
            return index;
        }, cancellation);
        // These are the child-run starts from block. The page uses them with l to find parents and
        // to list a folder's rows.
        json.WriteStartArray("k");
        foreach (var row in block)
        {
            json.WriteNumberValue(row);
            FlushNow(json, cancellation);
        }
        json.WriteEndArray();
        // The direct child count; 0 means the page draws no toggle for the row and never opens it.
        Column(json, "l", all, n => n.Children.Count, cancellation);
        Column(json, "fc", all, n => n.FileCount, cancellation);
        Column(json, "dc", all, n => n.FolderCount, cancellation);
        // x and rc drive the Deleted Only and Recoverable filters: a folder stays visible under
        // them when x, or rc, is above zero.
        Column(json, "x", all, n => n.DeletedCount, cancellation);
        // The recovery status is written as its enum number. The page counts a deleted file as
        // recoverable when it is 1, and uses the number as an index into the words array.
        Column(json, "v", all, n => (int)n.Recovery, cancellation);
        Column(json, "rc", all, n => n.RecoverableCount, cancellation);

        json.WriteStartArray("types");
        foreach (var t in types)
        {
            json.WriteStringValue(t);
        }
        json.WriteEndArray();

        // Sent once rather than per row; the page shows W[V[n]] as the status badge on deleted
        // rows.
        json.WriteStartArray("words");
        foreach (var w in RecoveryWords)
        {
            json.WriteStringValue(w);
        }
        json.WriteEndArray();

        // The partitions that could not be read, keyed by their id in the tree: the reason's number
        // and word, its detail scrubbed of anyone's user name, and how much is inside.
        json.WriteStartObject("up");
        // Keyed by row index as text, which matches the page's UP[n] lookup because object keys
        // are strings. Each entry holds the reason number, the reason word, the detail and the
        // byte length. The page picks the lock icon for reason 0 and the deleted colour for reason
        // 2, and shows the length as the row's size.
        for (var i = 0; i < all.Count; i++)
        {
            var partition = tree.UnreadOf(all[i]);
            if (partition is null) continue;
            json.WriteStartArray(i.ToString(CultureInfo.InvariantCulture));
            json.WriteNumberValue((int)partition.Diagnosis.Reason);
            // The reason number is used directly as an index into UnreadWords.
            json.WriteStringValue(UnreadWords[(int)partition.Diagnosis.Reason]);
            // The detail is repaired by Clean first and then passed through ReportPrivacy.Scrub
            // before it reaches the page.
            json.WriteStringValue(ReportPrivacy.Scrub(Clean(partition.Diagnosis.Detail)));
            json.WriteNumberValue(partition.Length);
            json.WriteEndArray();
        }
        json.WriteEndObject();

        // Alternate stream names are written only for rows that have any, keyed by row index as in
        // up; the page lists them in the ADS badge's tooltip.
        json.WriteStartObject("st");
        for (var i = 0; i < all.Count; i++)
        {
            if (all[i].Streams.Count == 0) continue;
            json.WriteStartArray(i.ToString(CultureInfo.InvariantCulture));
            foreach (var stream in all[i].Streams)
            {
                json.WriteStringValue(Clean(stream));
            }
            json.WriteEndArray();
        }
        json.WriteEndObject();

        // Closes the object and pushes all remaining bytes to the stream, before Write adds the
        // closing script tag after it.
        json.WriteEndObject();
        json.Flush();
    }

    /// <summary>
    /// Writes one numeric array with one value per row, in the given order, and gives FlushNow a
    /// chance after every value. Every numeric column goes through here as a long.
    /// </summary>
    static void Column(Utf8JsonWriter json, string name, List<FileTreeNode> order, Func<FileTreeNode, long> value,
        CancellationToken cancellation)
    {
        json.WriteStartArray(name);
        foreach (var n in order)
        {
            json.WriteNumberValue(value(n));
            FlushNow(json, cancellation);
        }
        json.WriteEndArray();
    }

    /// <summary>
    /// Once a megabyte is waiting, lets the caller's Stop take effect and passes the bytes on to the
    /// stream, so a million names do not keep producing right past a request to stop.
    /// </summary>
    static void FlushNow(Utf8JsonWriter json, CancellationToken cancellation)
    {
        // BytesPending counts bytes buffered in the writer but not yet passed to the stream. Below
        // 1 << 20, which is 1,048,576 bytes, nothing happens.
        if (json.BytesPending < 1 << 20)
        {
            return;
        }
        // Cancellation is checked only when this much has piled up, so a cancelled export stops
        // within about a megabyte of further output.
        cancellation.ThrowIfCancellationRequested();
        json.Flush();
    }

    /// <summary>
    /// Packs the node's booleans, kind and attributes into one number. A deleted directory that is
    /// also hidden gives 1 | 2 | 4 = 7. An unread partition sets 4096, which the page checks before
    /// any other icon rule.
    /// </summary>
    static long Flags(FileTreeNode n)
    {
        long bits = 0;
        if (n.IsDirectory) bits |= FlagDirectory;
        if (n.IsDeleted) bits |= FlagDeleted;
        if (n.IsHidden) bits |= FlagHidden;
        if (n.IsSystem) bits |= FlagSystem;
        if (n.IsCompressed) bits |= FlagCompressed;
        if (n.IsEncrypted) bits |= FlagEncrypted;
        if (n.HasAlternateStreams) bits |= FlagStreams;
        // Disk and volume kinds share one bit, and the page gives both the drive icon.
        if (n.Kind == FileTreeNodeKind.LostAndFound) bits |= FlagLostAndFound;
        if (n.Kind is FileTreeNodeKind.Disk or FileTreeNodeKind.Volume) bits |= FlagVolume;
        if ((n.Attributes & FileTreeAttributes.ReadOnly) != 0) bits |= FlagReadOnly;
        if ((n.Attributes & FileTreeAttributes.Sparse) != 0) bits |= FlagSparse;
        if ((n.Attributes & FileTreeAttributes.ReparsePoint) != 0) bits |= FlagReparse;
        if (n.Kind == FileTreeNodeKind.UnreadPartition) bits |= FlagUnread;
        return bits;
    }

    /// <summary>
    /// Returns seconds since the Unix epoch, or 0 for no time. The DateTimeOffset constructor
    /// applies the local offset to local or unspecified times. A time close to the DateTime limits
    /// can fall out of range once shifted; that throws, becomes 0 here, and shows as a blank date.
    /// </summary>
    static long Unix(DateTime? value)
    {
        if (value is not { } timestamp)
        {
            return 0;
        }
        try
        {
            return new DateTimeOffset(timestamp).ToUnixTimeSeconds();
        }
        catch (ArgumentOutOfRangeException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Encodes the whole text to UTF-8 without a byte order mark and writes it in one call.
    /// </summary>
    static void WriteText(Stream output, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        output.Write(bytes, 0, bytes.Length);
    }

    /// <summary>
    /// Clean runs first and HtmlEncode second, so malformed names from the disk are repaired before
    /// &amp;, &lt;, &gt; and quotes are escaped.
    /// </summary>
    static string Html(string text) => WebUtility.HtmlEncode(Clean(text));

    /// <summary>
    /// The text with a lone surrogate replaced: names come straight off the disk, and a paired high
    /// and low surrogate together name one character, while a half on its own is invalid and would
    /// fail the whole export.
    /// </summary>
    internal static string Clean(string text)
    {
        // The first pass only scans: text with no lone surrogate is returned as the same instance,
        // with nothing copied.
        for (var i = 0; i < text.Length; i++)
        {
            if (!char.IsSurrogate(text[i])) continue;
            // A high half followed by a low half is one character. Skipping both keeps the low
            // half from being mistaken for a lone one.
            if (char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
            {
                i++;
                continue;
            }

            // At the first lone half, the whole string is rebuilt from the start, keeping pairs
            // and turning every lone half into U+FFFD. For example, a, then a lone high half, then
            // b becomes a, U+FFFD, b.
            var builder = new StringBuilder(text.Length);
            for (var j = 0; j < text.Length; j++)
            {
                var c = text[j];
                if (char.IsHighSurrogate(c) && j + 1 < text.Length && char.IsLowSurrogate(text[j + 1]))
                {
                    builder.Append(c).Append(text[++j]);
                    continue;
                }

                builder.Append(char.IsSurrogate(c) ? '\uFFFD' : c);
            }

            // Returns from inside the scan loop, so the rebuild runs at most once per call.
            return builder.ToString();
        }

        return text;
    }
}
