/*
 * Page translation. The host (Lang.PageScript) runs this when the document is created, right after
 * "window.ZENVETOR_I18N = <catalogue>;", so it runs before the page's own scripts and before the
 * markup is parsed; it is only injected while a translation is loaded.
 * - window.ZENVETOR_T(en, ...args) translates a string as Lang.T does: the English is the key and
 *   the fallback, counted tokens {N|one:…|few:…|other:…} pick a form for args[N] with
 *   Intl.PluralRules in the catalogue's language (else the 'other' form), then {N} becomes args[N].
 * - Text nodes whose trimmed text (or the same with runs of whitespace collapsed) is a key are
 *   replaced, keeping the surrounding whitespace, as are the attributes placeholder, title,
 *   aria-label, alt and the value of input[type=button|submit]; first as the markup is parsed and
 *   once more when the DOM is ready, then for whatever the page adds or changes later (status
 *   messages, re-rendered lists) through a MutationObserver.
 */
(function () {
  'use strict';
  const cat = window.ZENVETOR_I18N || {}, T = cat.strings || {}, lang = cat.lang || 'en';
  const has = k => Object.prototype.hasOwnProperty.call(T, k) && typeof T[k] === 'string';
  const look = k => has(k) ? T[k] : (k = k.replace(/\s+/g, ' '), has(k) ? T[k] : null);
  let rules = null;
  try { rules = new Intl.PluralRules(lang); } catch (e) { /* unknown language: 'other' below */ }

  window.ZENVETOR_T = function (en, ...args) {
    let s = has(en) ? T[en] : en;
    if (!args.length) return s;                      // like Lang.T: no arguments, no formatting
    s = s.replace(/\{(\d)\|([^}]*)\}/g, (_, i, segs) => {
      const n = Number(args[i]);
      const want = rules && Number.isInteger(n) ? rules.select(n) : 'other';
      let other = '';
      for (const seg of segs.split('|')) {
        const k = seg.indexOf(':');
        if (k < 0) continue;
        if (seg.slice(0, k) === want) return seg.slice(k + 1);
        if (seg.slice(0, k) === 'other') other = seg.slice(k + 1);
      }
      return other;
    });
    return s.replace(/\{(\d+)\}/g, (m, i) => i < args.length ? String(args[i]) : m);
  };

  const SKIP = { SCRIPT: 1, STYLE: 1, TEXTAREA: 1, NOSCRIPT: 1 };
  const ATTRS = ['placeholder', 'title', 'aria-label', 'alt'];
  const mine = new WeakMap();                        // node -> the text this script last wrote there

  function text(node) {
    const p = node.parentNode, v = node.data;
    if (!p || SKIP[p.nodeName] || mine.get(node) === v || !v.trim()) return;
    const m = /^(\s*)([\s\S]*?)(\s*)$/.exec(v), t = look(m[2]);
    if (t == null || t === m[2]) return;
    const out = m[1] + t + m[3];
    mine.set(node, out);                             // the observer sees this change and skips it
    node.data = out;
  }
  function attrs(e) {
    for (const a of ATTRS) {
      const v = e.getAttribute(a), t = v && look(v.trim());
      if (t != null) e.setAttribute(a, t);
    }
    if (e.nodeName === 'INPUT' && /^(button|submit)$/i.test(e.type) && look(e.value) != null) e.value = look(e.value);
  }
  function walk(root) {
    if (root.nodeType === 3) return text(root);
    if (root.nodeType !== 1 && root.nodeType !== 9) return;
    if (root.nodeType === 1) { if (SKIP[root.nodeName]) return; attrs(root); }
    const it = document.createTreeWalker(root, NodeFilter.SHOW_ELEMENT | NodeFilter.SHOW_TEXT);
    for (let n = it.nextNode(); n; n = it.nextNode()) n.nodeType === 3 ? text(n) : attrs(n);
  }

  new MutationObserver(recs => {
    for (const r of recs) {
      if (r.type === 'characterData') text(r.target);
      else for (const n of r.addedNodes) walk(n);
    }
  }).observe(document, { childList: true, subtree: true, characterData: true });

  function ready() { document.documentElement.lang = lang; walk(document); }
  if (document.readyState === 'loading') document.addEventListener('DOMContentLoaded', ready);
  else ready();
})();
