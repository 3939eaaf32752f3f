// The preview's extensions, switched by the preview settings: GitHub alerts (> [!NOTE]),
// fenced ::: containers and copy buttons on code blocks. preview.js calls
// nafmdExtensions(md, config) once and nafmdExtensions.decorate after each render and on export.
(function () {
  'use strict';
  var kinds = { NOTE: 'Note', TIP: 'Tip', IMPORTANT: 'Important', WARNING: 'Warning', CAUTION: 'Caution' };

  /** A blockquote whose first line is [!KIND] becomes a GitHub alert. */
  function alerts(md) {
    md.core.ruler.after('block', 'nafmd_alerts', function (state) {
      var tokens = state.tokens;
      for (var i = 0; i < tokens.length - 2; i++) {
        if (tokens[i].type !== 'blockquote_open' || tokens[i + 1].type !== 'paragraph_open') continue;
        var inline = tokens[i + 2], match = /^\[!(\w+)\][ \t]*(?:\n|$)/.exec(inline.content);
        if (!match || !kinds[match[1].toUpperCase()]) continue;
        var kind = match[1].toUpperCase();
        tokens[i].attrJoin('class', 'markdown-alert markdown-alert-' + kind.toLowerCase());
        inline.content = inline.content.slice(match[0].length);
        var title = new state.Token('html_block', '', 0);
        title.content = '<p class="markdown-alert-title">' + kinds[kind] + '</p>\n';
        tokens.splice(i + 1, 0, title);
        // A marker alone in its paragraph leaves the paragraph empty: drop it.
        if (!inline.content.trim()) tokens.splice(i + 2, 3);
      }
    });
  }

  /** ::: name [title] … ::: becomes <div class="name">, with the rest of the line as its title. */
  function containers(md) {
    md.use(window.markdownitContainer, 'nafmd', {
      validate: function (params) { return /^\S+/.test(params.trim()); },
      render: function (tokens, idx, options, env, self) {
        var t = tokens[idx];
        if (t.nesting === -1) return '</div>\n';
        var words = t.info.trim().split(/\s+/), name = words.shift();
        t.attrJoin('class', name);
        var title = words.length ? '<p class="nafmd-container-title">' + md.utils.escapeHtml(words.join(' ')) + '</p>\n' : '';
        return '<div' + self.renderAttrs(t) + '>\n' + title;
      },
    });
  }

  /** Handles a click on a copy button; written into an exported file as it stands. */
  function copyClick(event) {
    var button = event.target.closest && event.target.closest('.nafmd-copy');
    if (!button) return;
    var code = button.parentNode.querySelector('code');
    navigator.clipboard.writeText(code ? code.innerText : '').then(function () {
      button.textContent = button.getAttribute('data-copied');
      setTimeout(function () { button.textContent = button.getAttribute('data-label'); }, 1500);
    });
  }

  /** Puts copy buttons on the code blocks under root, or takes them off, as the settings ask. */
  function decorate(root, config, preview) {
    root.querySelectorAll('.nafmd-copy').forEach(function (b) { b.remove(); });
    if (!(preview ? config.CopyCodeInPreview : config.CopyCodeInExport)) return;
    root.querySelectorAll('pre > code').forEach(function (code) {
      var button = document.createElement('button');
      button.className = 'nafmd-copy';
      button.type = 'button';
      button.textContent = config.CopyCodeLabel;
      button.setAttribute('data-label', config.CopyCodeLabel);
      button.setAttribute('data-copied', config.CodeCopiedLabel);
      code.parentNode.insertBefore(button, code);
    });
  }

  window.nafmdExtensions = function (md, config) {
    if (config.Alerts) alerts(md);
    if (config.Containers && window.markdownitContainer) containers(md);
  };
  window.nafmdExtensions.decorate = decorate;
  window.nafmdExtensions.copyClick = copyClick;
  document.addEventListener('click', copyClick);
})();
