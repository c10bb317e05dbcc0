// WinScraper page runtime. Injected into every page by the browser session; DomRuntime builds the
// calls. Each method takes the JSON text DomRuntime sends and answers with a plain object whose
// fields are the ones the C# result types (DomResults.cs) read.
(function () {
  'use strict';

  function parse(arg) {
    try { return arg == null ? null : JSON.parse(arg); } catch (e) { return arg; }
  }

  function all(selector, root) {
    if (!selector) return [];
    return Array.prototype.slice.call((root || document).querySelectorAll(selector));
  }

  function first(selectors, root) {
    for (var i = 0; i < selectors.length; i++) {
      var found = all(selectors[i], root);
      if (found.length) return found;
    }
    return [];
  }

  function collapse(text) {
    return String(text == null ? '' : text).replace(/[\s\u00A0\u200B\u202F]+/g, ' ').trim();
  }

  function fail(error) { return { ok: false, error: String(error && error.message || error) }; }

  function isDisabled(el) {
    return !!(el.disabled || el.getAttribute('aria-disabled') === 'true' ||
      (el.classList && el.classList.contains('disabled')));
  }

  function textOf(el) {
    if (el instanceof HTMLInputElement || el instanceof HTMLTextAreaElement || el instanceof HTMLSelectElement) return el.value;
    var text = el.innerText;
    return text == null ? el.textContent : text;
  }

  function readElement(el, field) {
    var kind = field.value || 'text';
    var node = el;
    if (field.strip) {
      // Children such as "script,style" are removed from a copy; a detached copy has no layout,
      // so its text is read through textContent.
      node = el.cloneNode(true);
      all(field.strip, node).forEach(function (child) { child.remove(); });
    }
    var value;
    if (kind === 'html') value = node.innerHTML;
    else if (kind === 'attribute') value = field.attribute ? el.getAttribute(field.attribute) : null;
    else value = node === el ? textOf(el) : node.textContent;
    if (value == null) return null;
    if (field.normalize !== false && kind !== 'html') value = collapse(value);
    if (field.regex) {
      var match = new RegExp(field.regex).exec(value);
      if (!match) return null;
      var group = field.regexGroup >= 0 && field.regexGroup < match.length ? field.regexGroup : 0;
      value = match[group] == null ? match[0] : match[group];
    }
    if (field.urlBase && value) {
      try { value = new URL(value, field.urlBase).href; } catch (e) { /* not a link: kept as read */ }
    }
    return value;
  }

  /** The value of one field inside one row, or the document when there is no row. */
  function readField(field, row, ctx) {
    switch (field.value) {
      case 'constant': return field.constant == null ? null : field.constant;
      case 'rowindex': return ctx.rowIndex;
      case 'pagenumber': return ctx.pageNumber;
      case 'pageurl': return location.href;
    }
    var selectors = [];
    var own = field.childSelector || field.selector;
    if (own) selectors.push(own);
    (field.fallbackSelectors || []).forEach(function (s) { selectors.push(s); });
    var matches = selectors.length ? first(selectors, row) : [row];

    if (field.value === 'exists') return matches.length > 0;
    if (field.value === 'count') return matches.length;

    var read = function (el) {
      if (field.children && field.children.length) {
        var obj = {};
        field.children.forEach(function (child) { obj[child.name] = readField(child, el, ctx); });
        return obj;
      }
      return readElement(el, field);
    };

    if (field.multiple) {
      var values = matches.map(read).filter(function (v) { return v != null && v !== ''; });
      return field.joinWith != null ? values.join(field.joinWith) : values;
    }
    var target = matches[field.index > 0 ? field.index : 0];
    return target ? read(target) : null;
  }

  function rowsOf(rowSelector, excludes) {
    if (!rowSelector) return [document.documentElement];
    return all(rowSelector).filter(function (el) {
      return !(excludes || []).some(function (ex) { try { return el.matches(ex); } catch (e) { return false; } });
    });
  }

  function wait(ms) { return new Promise(function (resolve) { setTimeout(resolve, ms); }); }

  /** The first match of the selector, waiting for it up to timeoutMs. */
  async function waitFor(selector, timeoutMs) {
    var deadline = Date.now() + Math.max(0, timeoutMs || 0);
    for (;;) {
      var el = document.querySelector(selector);
      if (el || Date.now() >= deadline) return el;
      await wait(100);
    }
  }

  function fire(el, type) { el.dispatchEvent(new Event(type, { bubbles: true })); }

  // ---------------------------------------------------------------- picker

  var picker = { mode: 'row', rowSelector: null, picks: [], marked: [], over: null, handlers: null };

  function cssPart(el) {
    var part = el.tagName.toLowerCase();
    Array.prototype.forEach.call(el.classList || [], function (c) {
      if (/^[A-Za-z_-][\w-]*$/.test(c) && c.indexOf('__ws') !== 0) part += '.' + c;
    });
    return part;
  }

  /** A selector for the element: from its row in field mode, from the nearest id otherwise. */
  function selectorFor(el) {
    var stop = picker.mode === 'field' && picker.rowSelector ? el.closest(picker.rowSelector) : null;
    var parts = [];
    for (var node = el; node && node !== stop && node.nodeType === 1 && node !== document.body; node = node.parentElement) {
      if (node.id && !stop) { parts.unshift('#' + node.id); break; }
      parts.unshift(cssPart(node));
      if (parts.length >= 4) break;
    }
    return parts.join(' > ');
  }

  function mark(el, color) {
    // The undo puts back the style attribute as written, or none where there was none. It is set
    // before it is removed: Chromium leaves style="" where removeAttribute follows an inline style
    // change not yet written back to the attribute.
    var saved = el.getAttribute('style');
    el.style.outline = '2px solid ' + color;
    return function () { el.setAttribute('style', saved || ''); if (saved === null) el.removeAttribute('style'); };
  }

  /** Takes the hover mark off, so a mark put on after it saves the element's own outline. */
  function unhover() {
    if (picker.over) { picker.over(); picker.over = null; }
  }

  // ---------------------------------------------------------------- the API

  window.__ws = {
    version: '1.1',

    extract: function (arg) {
      try {
        var p = parse(arg) || {};
        var rows = rowsOf(p.rowSelector, p.excludeRowSelectors);
        var skip = Math.max(0, p.skipFirst || 0);
        var out = [];
        for (var i = skip; i < rows.length; i++) {
          var ctx = { rowIndex: (p.startIndex || 0) + (i - skip), pageNumber: p.pageNumber };
          var record = {};
          (p.fields || []).forEach(function (field) { record[field.name] = readField(field, rows[i], ctx); });
          out.push(record);
        }
        return { ok: true, rows: out, total: rows.length };
      } catch (e) { return fail(e); }
    },

    action: async function (arg) {
      try {
        var p = parse(arg) || {};
        var kind = p.kind;
        var el = null;
        if (p.selector) {
          if (kind === 'remove') {
            var doomed = all(p.selector);
            doomed.forEach(function (node) { node.remove(); });
            return { ok: true, found: doomed.length > 0, count: doomed.length };
          }
          el = await waitFor(p.selector, p.timeoutMs);
          if (!el) return { ok: true, found: false, count: 0 };
        }
        switch (kind) {
          case 'click':
            if (el) { el.scrollIntoView({ block: 'center' }); el.click(); }
            break;
          case 'type':
            if (el) {
              el.focus();
              el.value = p.value || '';
              fire(el, 'input');
              fire(el, 'change');
            }
            break;
          case 'scroll':
            var by = parseInt(p.value, 10) || window.innerHeight;
            if (el) el.scrollTop += by; else window.scrollBy(0, by);
            break;
          case 'scrollintoview':
            if (el) el.scrollIntoView({ block: 'center' });
            break;
          case 'presskey':
            var target = el || document.activeElement || document.body;
            ['keydown', 'keypress', 'keyup'].forEach(function (type) {
              target.dispatchEvent(new KeyboardEvent(type, { key: p.value || 'Enter', bubbles: true }));
            });
            if ((p.value || 'Enter') === 'Enter' && target.form) target.form.requestSubmit();
            break;
          case 'script':
            await new Function(p.value || '')();
            break;
        }
        return { ok: true, found: true, count: el ? 1 : 0 };
      } catch (e) { return fail(e); }
    },

    count: function (arg) {
      try {
        var n = all(parse(arg)).length;
        return { ok: true, found: n > 0, count: n };
      } catch (e) { return fail(e); }
    },

    exists: function (arg) {
      return window.__ws.count(arg);
    },

    scroll: function (arg) {
      try {
        var p = parse(arg) || {};
        var box = p.containerSelector ? document.querySelector(p.containerSelector)
          : (document.scrollingElement || document.documentElement);
        if (!box) return { ok: false, error: 'Scroll container not found: ' + p.containerSelector };
        box.scrollTop += p.pixels || window.innerHeight;
        // A scroll event is what lazy lists listen for; a programmatic scroll raises one too.
        return { ok: true, rows: all(p.rowSelector).length, height: box.scrollHeight };
      } catch (e) { return fail(e); }
    },

    info: function (arg) {
      try {
        var selector = parse(arg);
        return { ok: true, count: selector ? all(selector).length : 0, isComplete: document.readyState === 'complete', url: location.href };
      } catch (e) { return fail(e); }
    },

    clickNext: function (arg) {
      try {
        var el = document.querySelector(parse(arg));
        if (!el) return { ok: true, found: false };
        if (isDisabled(el)) return { ok: true, found: true, disabled: true };
        el.scrollIntoView({ block: 'center' });
        // The click may leave the page, so it runs after this reply has been returned.
        setTimeout(function () { el.click(); }, 0);
        return { ok: true, found: true, count: 1 };
      } catch (e) { return fail(e); }
    },

    /** Closes cookie and consent banners: clicks their accept button, else removes them. */
    dismiss: function () {
      try {
        var count = 0;
        var banners = '[id*="cookie" i], [class*="cookie" i], [id*="consent" i], [class*="consent" i], [aria-label*="cookie" i]';
        all(banners).forEach(function (banner) {
          // Only the outermost banner element counts; its own buttons are handled inside it.
          if (banner === document.body || banner === document.documentElement || (banner.parentElement && banner.parentElement.closest(banners))) return;
          var accept = all('button, a, input[type="button"], input[type="submit"]', banner).filter(function (b) {
            return /accept|agree|allow|got it|ok\b|accepter/i.test(b.innerText || b.value || '');
          })[0];
          if (accept) accept.click(); else banner.remove();
          count++;
        });
        return { ok: true, found: count > 0, count: count };
      } catch (e) { return fail(e); }
    },

    pickStart: function (arg) {
      try {
        var p = parse(arg) || {};
        window.__ws.pickStop();
        picker.mode = p.mode || 'row';
        picker.rowSelector = p.rowSelector || null;
        picker.handlers = {
          mouseover: function (e) {
            if (picker.over) picker.over();
            picker.over = mark(e.target, '#2b7de9');
          },
          click: function (e) {
            e.preventDefault();
            e.stopPropagation();
            picker.picks.push({ selector: selectorFor(e.target), text: collapse(textOf(e.target)).slice(0, 200) });
            unhover();
            picker.marked.push(mark(e.target, '#e0a030'));
          }
        };
        document.addEventListener('mouseover', picker.handlers.mouseover, true);
        document.addEventListener('click', picker.handlers.click, true);
        return { ok: true };
      } catch (e) { return fail(e); }
    },

    pickStop: function () {
      if (picker.handlers) {
        document.removeEventListener('mouseover', picker.handlers.mouseover, true);
        document.removeEventListener('click', picker.handlers.click, true);
        picker.handlers = null;
      }
      unhover();
      return { ok: true };
    },

    /** The clicks made since the last poll. */
    pickPoll: function () {
      var picks = picker.picks;
      picker.picks = [];
      return { ok: true, count: picks.length, picks: picks };
    },

    pickClear: function () {
      picker.picks = [];
      // Undone newest first, so an element picked twice gets its own outline back.
      unhover();
      picker.marked.reverse().forEach(function (undo) { undo(); });
      picker.marked = [];
      return { ok: true };
    },

    previewSelector: function (arg) {
      try {
        var p = parse(arg) || {};
        var field = { value: p.kind || 'text', attribute: p.attribute, normalize: true };
        var matches = p.rowSelector
          ? all(p.rowSelector).map(function (row) { return all(p.selector, row)[0]; }).filter(Boolean)
          : all(p.selector);
        var samples = matches.slice(0, p.limit || 5).map(function (el) { return readElement(el, field); });
        return { ok: true, found: matches.length > 0, count: matches.length, samples: samples };
      } catch (e) { return fail(e); }
    },

    highlightSelector: function (arg) {
      try {
        var p = parse(arg) || {};
        var matches = p.rowSelector
          ? all(p.rowSelector).reduce(function (acc, row) { return acc.concat(all(p.selector, row)); }, [])
          : all(p.selector);
        var undo = matches.map(function (el) { return mark(el, '#e04040'); });
        setTimeout(function () { undo.forEach(function (u) { u(); }); }, p.durationMs || 1500);
        return { ok: true, found: matches.length > 0, count: matches.length };
      } catch (e) { return fail(e); }
    }
  };
})();
