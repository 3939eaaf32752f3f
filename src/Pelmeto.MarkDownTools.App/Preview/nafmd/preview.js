// The preview page's renderer: turns the Markdown text that PreviewHost passes to
// window.nafmd.render into HTML with markdown-it and the options of window.NAFMD_CONFIG
// (written by Core's PreviewPage), and talks to the host through chrome.webview messages.
(function () {
  'use strict';
  var config = window.NAFMD_CONFIG;
  var features = config.Features;
  var options = config.MarkdownIt;

  /** Sends a message to the host; a no-op in a plain browser. */
  function post(message) {
    if (window.chrome && window.chrome.webview) window.chrome.webview.postMessage(message);
  }

  // --- Heading anchors: the same rules as Core.Anchors.Slugger, so HeadingAnchors finds the line.

  /** The plain text a heading's Markdown renders to (Slugger.InlineText). */
  function inlineText(markdown) {
    var codes = [];
    var s = markdown.replace(/(?<!\\)(`+)(.+?)(?<!`)\1(?!`)/g, function (_, ticks, code) {
      codes.push(code.trim());
      return '\u0001' + (codes.length - 1) + '\u0002';
    });
    s = s.replace(/!\[[^\]]*\]\([^)]*\)/g, '');
    s = s.replace(/\[([^\]]*)\]\([^)]*\)/g, '$1');
    s = s.replace(/<\/?[A-Za-z][^>]*>/g, '');
    s = s.replace(/(\*\*|__)(?=\S)(.+?)(?<=\S)\1/g, '$2');
    s = s.replace(/(?<![\w*])\*(?=\S)(.+?)(?<=\S)\*(?![\w*])|(?<![\w_])_(?=\S)(.+?)(?<=\S)_(?![\w_])/g,
      function (_, a, b) { return a !== undefined ? a : b; });
    s = s.replace(/\((?:c|r|tm)\)|\+-/gi, function (m) {
      return { '(c)': '©', '(r)': '®', '(tm)': '™' }[m.toLowerCase()] || '±';
    });
    s = s.replace(/(^|[^-])---(?=[^-]|$)/g, '$1—');
    s = s.replace(/(^|\s)--(?=\s|$)/g, '$1–');
    s = s.replace(/(^|[^-\s])--(?=[^-\s]|$)/g, '$1–');
    s = s.replace(/\u0001(\d+)\u0002/g, function (_, i) { return codes[+i]; });
    return s.split('\\').join('');
  }

  /** Slugger.Slug: lower-cased, spaces to hyphens, only hyphens, underscores, letters, marks and numbers kept. */
  function slug(text) {
    var lower = text.toLowerCase(), out = '';
    for (var i = 0; i < lower.length; i++) {
      var c = lower[i];
      if (c === ' ') out += '-';
      else if (/[-_\p{L}\p{M}\p{N}\p{Pc}]/u.test(c)) out += c;
    }
    return out;
  }

  // --- markdown-it with the configured options and plugins.

  var md = window.markdownit({
    html: options.Html, xhtmlOut: options.XhtmlOut, breaks: options.Breaks, langPrefix: options.LangPrefix,
    linkify: options.Linkify, typographer: options.Typographer, quotes: options.Quotes,
  });
  var plugins = [
    [options.Abbr, 'markdownitAbbr'], [options.Attrs, 'markdownItAttrs'], [options.Cjk, 'markdownitCjkBreaks'],
    [options.Deflist, 'markdownitDeflist'], [options.Footnote, 'markdownitFootnote'], [options.Ins, 'markdownitIns'],
    [options.Mark, 'markdownitMark'], [options.Sub, 'markdownitSub'], [options.Sup, 'markdownitSup'],
    [options.Tasklists, 'markdownitTaskLists'], [features.Emoji, 'markdownitEmoji'],
  ];
  plugins.forEach(function (p) { if (p[0] && window[p[1]]) md.use(window[p[1]]); });
  if (window.nafmdExtensions) window.nafmdExtensions(md, config);
  if (features.Mathjax) mathRules(md);

  // Source lines on block elements, for scroll sync; ids on headings, in document order.
  md.core.ruler.push('nafmd_lines', function (state) {
    var seen = {}, index = 0;
    state.tokens.forEach(function (t, i) {
      if (t.map && t.nesting !== -1 && t.type !== 'inline') t.attrSet('data-line', String(t.map[0]));
      if (t.type !== 'heading_open') return;
      var basis = slug(inlineText(state.tokens[i + 1].content)), id = basis;
      for (var n = 1; seen[id]; n++) id = basis + '-' + n;
      seen[id] = true;
      if (!t.attrGet('id')) t.attrSet('id', id);
      t.attrSet('data-heading', String(index++));
    });
  });
  var renderHeading = md.renderer.rules.heading_open || function (tokens, idx, opts, env, self) {
    return self.renderToken(tokens, idx, opts);
  };
  md.renderer.rules.heading_open = function (tokens, idx, opts, env, self) {
    var id = md.utils.escapeHtml(tokens[idx].attrGet('id'));
    return renderHeading(tokens, idx, opts, env, self) +
      '<a class="anchor" aria-hidden="true" href="#' + id + '"><span class="octicon octicon-link"></span></a>';
  };
  var renderFence = md.renderer.rules.fence;
  md.renderer.rules.fence = function (tokens, idx, opts, env, self) {
    var t = tokens[idx], lang = t.info.trim().split(/\s+/)[0], line = t.attrGet('data-line');
    var text = md.utils.escapeHtml(t.content);
    if (lang === 'mermaid' && features.Mermaid)
      return '<pre class="mermaid" data-line="' + line + '">' + text + '</pre>\n';
    if (lang === 'math' && features.Mathjax)
      return '<div class="math" data-line="' + line + '">\\[' + text + '\\]</div>\n';
    return renderFence(tokens, idx, opts, env, self);
  };

  /** `$…$` and `$$…$$` are kept out of Markdown's hands and written for MathJax to typeset. */
  function mathRules(md) {
    md.inline.ruler.before('escape', 'math_inline', function (state, silent) {
      var src = state.src, pos = state.pos;
      if (src[pos] !== '$') return false;
      var display = src[pos + 1] === '$', open = display ? 2 : 1, end = pos + open;
      if (!display && /\s/.test(src[end] || ' ')) return false;
      for (;;) {
        end = src.indexOf(display ? '$$' : '$', end);
        if (end < 0) return false;
        if (src[end - 1] === '\\') { end++; continue; }
        if (!display && (/\s/.test(src[end - 1]) || /\d/.test(src[end + 1] || ''))) { end++; continue; }
        break;
      }
      if (end === pos + open) return false;
      if (!silent) {
        var token = state.push('math_inline', 'span', 0);
        token.content = src.slice(pos + open, end);
        token.markup = display ? '$$' : '$';
      }
      state.pos = end + open;
      return true;
    });
    md.block.ruler.before('fence', 'math_block', function (state, start, end, silent) {
      var from = state.bMarks[start] + state.tShift[start], max = state.eMarks[start];
      if (state.sCount[start] - state.blkIndent >= 4 || state.src.slice(from, from + 2) !== '$$') return false;
      var first = state.src.slice(from + 2, max), line = start, body;
      if (first.trim().endsWith('$$') && first.trim().length > 2) {
        body = first.trim().slice(0, -2);
      } else {
        var lines = [first];
        for (;;) {
          line++;
          if (line >= end) return false;
          var text = state.src.slice(state.bMarks[line] + state.tShift[line], state.eMarks[line]);
          if (text.trim().endsWith('$$')) { lines.push(text.trim().slice(0, -2)); break; }
          lines.push(text);
        }
        body = lines.join('\n');
      }
      if (silent) return true;
      var token = state.push('math_block', 'div', 0);
      token.block = true;
      token.content = body;
      token.map = [start, line + 1];
      state.line = line + 1;
      return true;
    }, { alt: ['paragraph', 'blockquote', 'list'] });
    md.renderer.rules.math_inline = function (tokens, idx) {
      var t = tokens[idx], tex = md.utils.escapeHtml(t.content);
      return t.markup === '$$' ? '<span class="math">\\[' + tex + '\\]</span>' : '<span class="math">\\(' + tex + '\\)</span>';
    };
    md.renderer.rules.math_block = function (tokens, idx) {
      var t = tokens[idx];
      return '<div class="math" data-line="' + t.attrGet('data-line') + '">\\[' + md.utils.escapeHtml(t.content) + '\\]</div>\n';
    };
  }

  // --- Rendering.

  var root, toc, generation = 0, rendering = false;

  /** Renders the text, then diagrams, formulas and code; resolves with the broken internal links. */
  async function render(text) {
    var mine = ++generation;
    rendering = true;
    root.innerHTML = md.render(text);
    buildToc();
    if (window.nafmdExtensions && window.nafmdExtensions.decorate) window.nafmdExtensions.decorate(root, config, true);
    if (features.Syntax && window.Prism) window.Prism.highlightAllUnder(root);
    if (features.Mermaid && window.mermaid) {
      try { await window.mermaid.run({ nodes: root.querySelectorAll('pre.mermaid') }); } catch (e) { /* shown in place */ }
    }
    if (features.Mathjax && window.MathJax && window.MathJax.startup) {
      try {
        await window.MathJax.startup.promise;
        window.MathJax.typesetClear([root]);
        await window.MathJax.typesetPromise([root]);
      } catch (e) { /* the formula stays as its source */ }
    }
    var broken = brokenLinks();
    if (mine === generation) {
      rendering = false;
      post({ type: 'rendered', broken: broken });
    }
    return broken;
  }

  /** The id an in-page link names; a malformed escape is taken as it stands. */
  function fragment(link) {
    var raw = link.getAttribute('href').slice(1);
    try { return decodeURIComponent(raw); } catch (e) { return raw; }
  }

  /** The fragments of in-page links that name no element. */
  function brokenLinks() {
    var broken = [];
    root.querySelectorAll('a[href^="#"]').forEach(function (a) {
      var id = fragment(a);
      if (id && !document.getElementById(id) && !document.getElementsByName(id).length && broken.indexOf(id) < 0)
        broken.push(id);
    });
    return broken;
  }

  function buildToc() {
    if (!toc) return;
    var list = document.createElement('ul');
    root.querySelectorAll('[data-heading]').forEach(function (h) {
      var item = document.createElement('li'), link = document.createElement('a');
      item.className = '_toc-' + h.tagName.toLowerCase();
      link.href = '#' + encodeURIComponent(h.id);
      link.textContent = h.textContent;
      item.appendChild(link);
      list.appendChild(item);
    });
    toc.replaceChildren(list);
  }

  // --- Scroll sync: source lines (0-based, fractional) to page offsets and back.

  function blocks() {
    // Only blocks whose lines rise in page order count: footnotes, listed at the end, come from earlier lines.
    var list = [];
    root.querySelectorAll('[data-line]').forEach(function (el) {
      var line = +el.getAttribute('data-line');
      if (!list.length || line > list[list.length - 1].line)
        list.push({ line: line, top: el.getBoundingClientRect().top + window.scrollY });
    });
    return list;
  }

  var scrolledTo = null;

  function scrollToLine(line, atEnd, total) {
    var page = document.scrollingElement;
    var top = page.scrollHeight;
    if (!atEnd) {
      var list = blocks(), a = { line: 0, top: 0 }, b = { line: Math.max(total, 1), top: page.scrollHeight };
      for (var i = 0; i < list.length; i++) {
        if (list[i].line <= line) a = list[i]; else { b = list[i]; break; }
      }
      top = a.top + (b.top - a.top) * Math.min(1, (line - a.line) / Math.max(1, b.line - a.line));
    }
    page.scrollTop = top;
    scrolledTo = page.scrollTop;
  }

  var scrollQueued = false;
  function onScroll() {
    if (scrollQueued) return;
    scrollQueued = true;
    requestAnimationFrame(function () {
      scrollQueued = false;
      var page = document.scrollingElement, y = page.scrollTop;
      // A scroll the host asked for, or one that a render's changing height causes, is not sent back.
      if (rendering || (scrolledTo !== null && Math.abs(y - scrolledTo) < 2)) return;
      scrolledTo = null;
      var list = blocks(), a = { line: 0, top: 0 }, b = null;
      for (var i = 0; i < list.length; i++) {
        if (list[i].top <= y) a = list[i]; else { b = list[i]; break; }
      }
      var line = b && b.top > a.top ? a.line + (b.line - a.line) * (y - a.top) / (b.top - a.top) : a.line;
      post({ type: 'scroll', line: line, atEnd: y > 0 && y + window.innerHeight >= page.scrollHeight - 2 });
    });
  }

  // --- Images: the last one right-clicked, its occurrence, and resizing by its right edge.

  var lastImage = null;

  /** Which of the images with the same source this is, counted from 0 in page order. */
  function imageIndex(img) {
    return Array.prototype.filter.call(root.querySelectorAll('img'), function (i) { return i.src === img.src; })
      .indexOf(img);
  }

  function imageInfo() {
    if (!lastImage) return null;
    var img = lastImage, own = img.style.boxShadow;
    var shadow = getComputedStyle(img).boxShadow !== 'none';
    img.style.boxShadow = '';
    var profileShadow = getComputedStyle(img).boxShadow !== 'none';
    img.style.boxShadow = own;
    return JSON.stringify({ src: img.src, index: imageIndex(img), shadow: shadow, profileShadow: profileShadow });
  }

  function nearRightEdge(img, event) {
    var box = img.getBoundingClientRect();
    return box.right - event.clientX <= 10 && box.right - event.clientX >= 0;
  }

  /** The width that a percentage of the image's width refers to: its nearest non-inline ancestor's. */
  function containerWidth(img) {
    var el = img.parentElement;
    while (el !== root && getComputedStyle(el).display === 'inline') el = el.parentElement;
    var style = getComputedStyle(el);
    return el.clientWidth - parseFloat(style.paddingLeft) - parseFloat(style.paddingRight);
  }

  function startResize(img, event) {
    event.preventDefault();
    var left = img.getBoundingClientRect().left, width = containerWidth(img), percent = null;
    function move(e) {
      percent = Math.max(1, Math.min(100, (e.clientX - left) / width * 100));
      img.style.width = percent + '%';
    }
    function up() {
      document.removeEventListener('mousemove', move);
      document.removeEventListener('mouseup', up);
      if (percent !== null) post({ type: 'imagewidth', src: img.src, percent: percent, index: imageIndex(img) });
    }
    document.addEventListener('mousemove', move);
    document.addEventListener('mouseup', up);
  }

  // --- Diagrams: a click enlarges one, with wheel zoom and drag to pan.

  function enlarge(svg) {
    var overlay = document.createElement('div'), close = document.createElement('button');
    overlay.id = '_zoom';
    close.textContent = '×';
    close.className = '_zoom-close';
    overlay.appendChild(svg.cloneNode(true));
    overlay.appendChild(close);
    document.body.appendChild(overlay);
    var zoom = window.panzoom ? window.panzoom(overlay.firstChild) : null;
    close.addEventListener('click', closeZoom);
    function closeZoom() {
      if (zoom) zoom.dispose();
      overlay.remove();
      document.removeEventListener('keydown', onKey);
    }
    function onKey(e) { if (e.key === 'Escape') closeZoom(); }
    document.addEventListener('keydown', onKey);
  }

  // --- Events.

  function onClick(event) {
    var target = event.target;
    var link = target.closest('a[href^="#"]');
    if (link && (root.contains(link) || (toc && toc.contains(link)))) {
      // In-page links scroll here rather than navigate, so the host never sees a navigation.
      event.preventDefault();
      var id = fragment(link);
      var goal = document.getElementById(id) || document.getElementsByName(id)[0];
      if (goal) goal.scrollIntoView();
      if (goal && goal.hasAttribute('data-heading') && toc && toc.contains(link))
        post({ type: 'heading', id: goal.id, index: +goal.getAttribute('data-heading') });
      return;
    }
    var heading = target.closest('[data-heading]');
    if (heading && root.contains(heading) && !String(window.getSelection()))
      post({ type: 'heading', id: heading.id, index: +heading.getAttribute('data-heading') });
    var diagram = target.closest('pre.mermaid svg');
    if (diagram && root.contains(diagram)) enlarge(diagram);
  }

  function onKeyDown(event) {
    if (event.key === 'F11' || event.key === 'Escape') {
      post({ type: 'key', key: event.key });
      if (event.key === 'F11') event.preventDefault();
    } else if (event.ctrlKey && ['+', '=', '-', '0'].indexOf(event.key) >= 0) {
      post({ type: 'zoom', direction: event.key === '-' ? -1 : event.key === '0' ? 0 : 1 });
      event.preventDefault();
    }
  }

  function onWheel(event) {
    if (!event.ctrlKey || document.getElementById('_zoom')) return;
    post({ type: 'zoom', direction: event.deltaY < 0 ? 1 : -1 });
    if (window.chrome && window.chrome.webview) event.preventDefault();
  }

  function onMouseMove(event) {
    var img = event.target;
    if (img.tagName !== 'IMG' || !root.contains(img)) return;
    var edge = nearRightEdge(img, event);
    img.style.cursor = edge ? 'ew-resize' : '';
    if (edge && !img.title) { img.title = config.ResizeImageLabel; img.dataset.resizeTitle = '1'; }
    else if (!edge && img.dataset.resizeTitle) { img.removeAttribute('title'); delete img.dataset.resizeTitle; }
  }

  function onMouseDown(event) {
    var img = event.target;
    if (event.button === 0 && img.tagName === 'IMG' && root.contains(img) && nearRightEdge(img, event))
      startResize(img, event);
  }

  function onContextMenu(event) {
    var img = event.target;
    if (img.tagName !== 'IMG' || !root.contains(img)) return;
    lastImage = img;
    post({ type: 'imagecontext', src: img.src, index: imageIndex(img) });
  }

  // --- Export: the page as it stands, with its styles, fonts and images written into the file.

  function dataUrl(url) {
    return fetch(url).then(function (r) {
      if (!r.ok) throw new Error(r.status);
      return r.blob();
    }).then(function (blob) {
      return new Promise(function (resolve) {
        var reader = new FileReader();
        reader.onload = function () { resolve(reader.result); };
        reader.readAsDataURL(blob);
      });
    }).catch(function () { return url; });
  }

  /** A style element's or linked sheet's text, with each url(...) it names fetched into a data URL. */
  async function styleText(node) {
    var css = node.tagName === 'STYLE' ? node.textContent : '';
    // Linked sheets, and styles added through the CSSOM (MathJax's), have no text of their own.
    if (!css.trim() && node.sheet) {
      try { css = Array.prototype.map.call(node.sheet.cssRules, function (r) { return r.cssText; }).join('\n'); }
      catch (e) { return ''; }
    }
    var base = (node.sheet && node.sheet.href) || document.baseURI, urls = {};
    var pattern = /url\(\s*["']?([^"')]+)["']?\s*\)/g;
    css.replace(pattern, function (_, u) { if (!/^(data:|#)/.test(u)) urls[u] = true; });
    for (var u in urls) urls[u] = await dataUrl(new URL(u, base).href);
    return css.replace(pattern, function (all, u) { return urls[u] ? 'url("' + urls[u] + '")' : all; });
  }

  async function exportHtml() {
    var page = document.documentElement.cloneNode(true);
    var sheets = document.querySelectorAll('link[rel="stylesheet"], style');
    var copies = page.querySelectorAll('link[rel="stylesheet"], style');
    for (var i = 0; i < sheets.length; i++) {
      var style = document.createElement('style');
      style.textContent = await styleText(sheets[i]);
      copies[i].replaceWith(style);
    }
    page.querySelectorAll('script, #_zoom').forEach(function (el) { el.remove(); });
    var images = page.querySelectorAll('img[src]');
    for (var j = 0; j < images.length; j++) {
      if (!/^data:/.test(images[j].src)) images[j].setAttribute('src', await dataUrl(images[j].src));
    }
    var body = page.querySelector('#_html');
    if (window.nafmdExtensions && window.nafmdExtensions.decorate)
      window.nafmdExtensions.decorate(body, config, false);
    if (body.querySelector('.nafmd-copy')) {
      var script = document.createElement('script');
      script.textContent = 'document.addEventListener("click", ' + window.nafmdExtensions.copyClick + ');';
      page.querySelector('body').appendChild(script);
    }
    return '<!DOCTYPE html>\n' + page.outerHTML;
  }

  // --- Start.

  function showToc(show) {
    if (toc) document.body.classList.toggle('_toc-left', !!show);
  }

  function openDetails() {
    document.querySelectorAll('details').forEach(function (d) { d.open = true; });
  }

  if (features.Mermaid && window.mermaid)
    window.mermaid.initialize({ startOnLoad: false, theme: config.Color === 'dark' ? 'dark' : 'default' });

  window.nafmd = {
    render: render, exportHtml: exportHtml, openDetails: openDetails, scrollToLine: scrollToLine,
    showToc: showToc, imageInfo: imageInfo,
  };

  document.addEventListener('DOMContentLoaded', function () {
    root = document.getElementById('_html');
    toc = document.getElementById('_toc');
    document.addEventListener('click', onClick);
    document.addEventListener('keydown', onKeyDown);
    document.addEventListener('wheel', onWheel, { passive: false });
    document.addEventListener('mousemove', onMouseMove);
    document.addEventListener('mousedown', onMouseDown);
    document.addEventListener('contextmenu', onContextMenu);
    window.addEventListener('scroll', onScroll);
    post({ type: 'loaded' });
  });
})();
